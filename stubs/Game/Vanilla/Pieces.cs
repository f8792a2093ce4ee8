// Stand-in for the game's vanilla content: its build pieces, the crafting stations (the workbench
// marks a player base) with the extensions that raise their level, and the campfire.
using UnityEngine;

public static partial class Vanilla
{
    // prefab, $piece_ token, English name, number of extension pieces, marks a player base
    static readonly (string Name, string Token, string Text, int Extensions, bool Base)[] StationTable =
    {
        ("piece_workbench", "$piece_workbench", "Workbench", 4, true),
        ("forge", "$piece_forge", "Forge", 6, false),
        ("blackforge", "$piece_blackforge", "Black forge", 4, false),
        ("piece_foundry", "$piece_foundry", "Foundry", 4, false),
        ("piece_cauldron", "$piece_cauldron", "Cauldron", 0, false),
    };

    static void BuildPieces()
    {
        foreach (var st in StationTable)
        {
            GameObject go = BuildPiece(st.Name, st.Token, st.Text, new Vector3(1.5f, 1f, 1f));
            CraftingStation cs = go.AddComponent<CraftingStation>();
            cs.m_name = st.Token;
            cs.m_rangeBuild = 20f;
            if (st.Base)
            {
                EffectArea area = Child(go, "PlayerBase", Vector3.zero).AddComponent<EffectArea>();
                area.m_type = EffectArea.Type.PlayerBase;
                area.m_radius = 20f;
            }
            for (int i = 1; i <= st.Extensions; i++)
            {
                GameObject ext = BuildPiece(st.Name + "_ext" + i, st.Token + "_ext" + i, st.Text + " extension " + i, new Vector3(0.8f, 1f, 0.8f));
                ext.AddComponent<StationExtension>().m_craftingStation = cs;
            }
        }

        // The campfire: its flames, light and heat show while it burns.
        GameObject fire = BuildPiece("fire_pit", "$piece_firepit", "Campfire", new Vector3(1.2f, 0.3f, 1.2f));
        Fireplace fp = fire.AddComponent<Fireplace>();
        fp.m_name = "$piece_firepit";
        fp.m_startFuel = 3f;
        fp.m_maxFuel = 10f;
        fp.m_secPerFuel = 5000f;
        GameObject flames = Child(fire, "_enabled", new Vector3(0f, 0.4f, 0f));
        fp.m_enabledObject = flames;
        Particles(flames, new Color(1f, 0.5f, 0.15f));
        Light light = flames.AddComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.3f);
        light.intensity = 1.5f;
        light.range = 10f;
        EffectArea heat = flames.AddComponent<EffectArea>();
        heat.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        heat.m_radius = 3f;
    }

    static GameObject BuildPiece(string name, string token, string text, Vector3 size)
    {
        GameObject go = Asset(name, s_net, true, "piece");
        go.AddComponent<Piece>().m_name = token;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        // Each piece shows only as a plain coloured box the size of its collider, unlike the
        // game's pieces, which carry their own modelled meshes.
        Model(go, size, new Color(0.5f, 0.4f, 0.3f));
        s_words[token.Substring(1)] = text;
        return go;
    }
}
