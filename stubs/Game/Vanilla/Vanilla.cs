// Stand-in for the game's vanilla content: the prefabs, recipes, status effects and music its
// asset bundles hold, built in code in the plainest form. This file has the entry point
// and the registration; Items.cs, Pieces.cs and Wolf.cs build the prefabs.
using System.Collections.Generic;
using UnityEngine;

public static partial class Vanilla
{
    // What the game's bundles hold: loaded once a process, as assets (in no scene, never run; their
    // Instantiate copies are live), and registered into each world's registers.
    static bool s_built;
    static readonly List<GameObject> s_net = new List<GameObject>();      // ZNetScene.m_prefabs
    static readonly List<GameObject> s_nonNet = new List<GameObject>();   // ZNetScene.m_nonNetViewPrefabs
    static readonly List<GameObject> s_items = new List<GameObject>();    // ObjectDB.m_items
    static readonly List<Recipe> s_recipes = new List<Recipe>();
    static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();  // English texts of the $tokens

    // The music that the hours of the world's one environment (EnvMan's "Clear") name.
    static readonly string[] Music = { "morning", "day", "evening", "night", "combat" };

    /// <summary>
    /// Called once the world's ZNetScene and ObjectDB exist, before the Jotunn events: puts the
    /// vanilla prefabs, items, recipes and status effects in the registers, and the vanilla trees;
    /// MusicMan's music and the English texts too.
    /// </summary>
    public static void Build()
    {
        if (!s_built)
        {
            s_built = true;
            BuildPieces();
            BuildItems();
            BuildWolf();
            BuildBosses();
        }
        ZNetScene scene = ZNetScene.instance;
        if (scene)
        {
            foreach (GameObject p in s_net) Register(scene, scene.m_prefabs, p);
            foreach (GameObject p in s_nonNet) Register(scene, scene.m_nonNetViewPrefabs, p);
            foreach (GameObject p in s_items) Register(scene, scene.m_prefabs, p);
            VanillaTrees.Build(scene);
        }
        ObjectDB db = ObjectDB.instance;
        if (db)
        {
            foreach (GameObject p in s_items) if (!db.m_items.Contains(p)) db.m_items.Add(p);
            foreach (Recipe r in s_recipes) if (!db.m_recipes.Contains(r)) db.m_recipes.Add(r);
            foreach (StatusEffect se in s_effects) if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
            db.UpdateRegisters();
        }
        if (MusicMan.instance)
            foreach (string m in Music)
                if (!MusicMan.instance.m_music.Exists(x => x.m_name == m))
                    MusicMan.instance.m_music.Add(new MusicMan.NamedMusic { m_name = m });
        foreach (KeyValuePair<string, string> w in s_words) Localization.instance.AddWord("English", w.Key, w.Value);
    }

    static void Register(ZNetScene scene, List<GameObject> list, GameObject prefab)
    {
        if (!list.Contains(prefab)) list.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // ---- helpers shared by the builders ----

    // A loaded prefab root, kept in `list`; networked ones carry a ZNetView.
    static GameObject Asset(string name, List<GameObject> list, bool net, string layer = "Default")
    {
        var go = new GameObject(name);
        Engine.MakeAsset(go);
        go.layer = LayerMask.NameToLayer(layer);
        if (net) go.AddComponent<ZNetView>();
        list.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    static Material Mat(string name, Color color)
    {
        var tex = new Texture2D(4, 4) { name = name + "_tex" };
        var m = new Material(Shader.Find("Standard")) { name = name };
        m.SetTexture("_MainTex", tex);
        m.SetColor("_Color", color);
        return m;
    }

    static ParticleSystem Particles(GameObject go, Color color)
    {
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        var m = new Material(Shader.Find("Particles/Standard Unlit")) { name = go.name + "_particles" };
        m.SetColor("_Color", color);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = m;
        return ps;
    }

    // A box of the given size standing on the parent's origin, as its visible model.
    static MeshRenderer Model(GameObject parent, Vector3 size, Color color)
    {
        GameObject go = Child(parent, "model", new Vector3(0f, size.y * 0.5f, 0f));
        go.AddComponent<MeshFilter>().sharedMesh = Box(size);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mat(parent.name + "_mat", color);
        return r;
    }

    static Mesh Box(Vector3 size)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            v.Add(Vector3.Scale(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f), size));
        var mesh = new Mesh { name = "box" };
        mesh.SetVertices(v);
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static Sprite Icon(string name)
    {
        var s = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    static EffectList Effects(params GameObject[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i] };
        return list;
    }

    static GameObject Find(string name) => s_items.Find(p => p.name == name) ?? s_net.Find(p => p.name == name) ?? s_nonNet.Find(p => p.name == name);
}
