// Stand-in for the game's vanilla content: the Wolf, a Humanoid creature with its attack items,
// monster AI, drops, sounds and ragdoll, over a skeleton with the bone names of the game's wolf rig
// and a readable skinned mesh bound to it; the wolf's sound prefabs and a smoke puff effect.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using T = ItemDrop.ItemData.ItemType;

public static partial class Vanilla
{
    // The skeleton under "Visual", parent-first: bone, parent (null: Visual), position in the
    // prefab's frame. The wolf stands on y = 0 facing +z, about 1 m tall. "{s}" rows stand for a
    // left (L, x negated) and a right (R) bone.
    static readonly (string Name, string Parent, float X, float Y, float Z)[] BoneTable =
    {
        ("CG", null, 0f, 0.85f, 0f),
        ("Pelvis", "CG", 0f, 0.85f, -0.4f),
        ("Spine", "Pelvis", 0f, 0.87f, -0.2f),
        ("Spine1", "Spine", 0f, 0.88f, 0.05f),
        ("Spine2", "Spine1", 0f, 0.88f, 0.3f),
        ("Neck", "Spine2", 0f, 0.92f, 0.5f),
        ("Head", "Neck", 0f, 1.02f, 0.8f),
        ("Jaw", "Head", 0f, 0.97f, 0.9f),
        ("Tongue", "Jaw", 0f, 0.97f, 1f),
        ("Tongue_end", "Tongue", 0f, 0.97f, 1.08f),
        ("Eye {s}", "Head", 0.045f, 1.05f, 0.93f),
        ("{s} Ear", "Head", 0.06f, 1.12f, 0.8f),
        ("{s} Cheek", "Head", 0.06f, 0.99f, 0.95f),
        ("{s} Clavicle", "Spine2", 0.1f, 0.82f, 0.38f),
        ("{s} UpperArm", "{s} Clavicle", 0.14f, 0.72f, 0.42f),
        ("{s} Forearm", "{s} UpperArm", 0.14f, 0.42f, 0.36f),
        ("{s} Hand", "{s} Forearm", 0.14f, 0.08f, 0.42f),
        ("{s} Hand_end", "{s} Hand", 0.14f, 0f, 0.55f),
        ("{s} Thigh", "Pelvis", 0.14f, 0.8f, -0.5f),
        ("{s} Calf", "{s} Thigh", 0.14f, 0.52f, -0.38f),
        ("{s} HorseLink", "{s} Calf", 0.14f, 0.3f, -0.6f),
        ("{s} Foot", "{s} HorseLink", 0.14f, 0.07f, -0.55f),
        ("{s} Foot_end", "{s} Foot", 0.14f, 0f, -0.42f),
        ("Tail", "Pelvis", 0f, 0.85f, -0.55f),
        ("Tail1", "Tail", 0f, 0.8f, -0.75f),
        ("Tail2", "Tail1", 0f, 0.72f, -0.95f),
        ("Tail3", "Tail2", 0f, 0.62f, -1.12f),
    };

    // The skin: tubes of eight-vertex rings, each ring bound to one bone (centre, half width, half
    // height); the rings of a chain are joined. "{s}" chains stand for both sides.
    static readonly (string Bone, float X, float Y, float Z, float W, float H)[][] SkinTable =
    {
        new[] { ("Pelvis", 0f, 0.84f, -0.6f, 0.12f, 0.13f), ("Pelvis", 0f, 0.86f, -0.45f, 0.15f, 0.16f), ("Spine", 0f, 0.87f, -0.3f, 0.16f, 0.17f),
                ("Spine", 0f, 0.87f, -0.15f, 0.16f, 0.17f), ("Spine1", 0f, 0.88f, 0f, 0.16f, 0.18f), ("Spine1", 0f, 0.88f, 0.12f, 0.17f, 0.18f),
                ("Spine2", 0f, 0.88f, 0.24f, 0.18f, 0.18f), ("Spine2", 0f, 0.89f, 0.36f, 0.17f, 0.17f), ("Neck", 0f, 0.91f, 0.48f, 0.13f, 0.14f) },
        new[] { ("Neck", 0f, 0.93f, 0.55f, 0.11f, 0.12f), ("Neck", 0f, 0.96f, 0.6f, 0.1f, 0.11f), ("Neck", 0f, 0.99f, 0.7f, 0.1f, 0.11f),
                ("Head", 0f, 1.03f, 0.8f, 0.1f, 0.1f), ("Head", 0f, 1.03f, 0.9f, 0.08f, 0.08f), ("Head", 0f, 1.01f, 1f, 0.06f, 0.06f),
                ("Head", 0f, 1f, 1.12f, 0.04f, 0.04f) },
        new[] { ("Jaw", 0f, 0.95f, 0.9f, 0.05f, 0.03f), ("Jaw", 0f, 0.95f, 1.08f, 0.035f, 0.02f) },
        new[] { ("Eye {s}", 0.045f, 1.05f, 0.93f, 0.015f, 0.015f), ("Eye {s}", 0.05f, 1.05f, 0.955f, 0.01f, 0.01f) },
        new[] { ("{s} Ear", 0.06f, 1.1f, 0.78f, 0.025f, 0.02f), ("{s} Ear", 0.07f, 1.2f, 0.76f, 0.006f, 0.005f) },
        new[] { ("{s} Clavicle", 0.1f, 0.82f, 0.38f, 0.07f, 0.07f), ("{s} UpperArm", 0.14f, 0.72f, 0.42f, 0.06f, 0.07f),
                ("{s} Forearm", 0.14f, 0.42f, 0.36f, 0.045f, 0.05f), ("{s} Hand", 0.14f, 0.08f, 0.42f, 0.04f, 0.04f),
                ("{s} Hand", 0.14f, 0.02f, 0.52f, 0.035f, 0.02f) },
        new[] { ("{s} Thigh", 0.14f, 0.8f, -0.5f, 0.08f, 0.09f), ("{s} Calf", 0.14f, 0.52f, -0.38f, 0.05f, 0.06f),
                ("{s} HorseLink", 0.14f, 0.3f, -0.6f, 0.04f, 0.04f), ("{s} Foot", 0.14f, 0.07f, -0.55f, 0.035f, 0.035f),
                ("{s} Foot", 0.14f, 0.02f, -0.45f, 0.03f, 0.02f) },
        new[] { ("Tail", 0f, 0.85f, -0.6f, 0.05f, 0.05f), ("Tail1", 0f, 0.8f, -0.75f, 0.05f, 0.05f), ("Tail2", 0f, 0.72f, -0.95f, 0.045f, 0.045f),
                ("Tail3", 0f, 0.62f, -1.12f, 0.04f, 0.04f), ("Tail3", 0f, 0.55f, -1.25f, 0.02f, 0.02f) },
    };

    // The wolf's attacks, its default items: prefab, animation, slash damage, reach, how far ahead
    // the swing starts, the AI's range, seconds between uses.
    static readonly (string Name, string Anim, float Slash, float Range, float Offset, float AiRange, float Interval)[] AttackTable =
    {
        ("Wolf_Bite_Left", "Bite_Left", 20f, 1.5f, 0.3f, 2f, 2f),
        ("Wolf_Bite_Right", "Bite_Right", 20f, 1.5f, 0.3f, 2f, 2f),
        ("Wolf_Claws", "Claws", 25f, 1.8f, 1f, 3.5f, 4f),
    };

    // The wolf's sounds and the howls the mod looks up: prefab, clip, clip length (s).
    static readonly (string Name, string Clip, float Length)[] SoundTable =
    {
        ("sfx_wolf_haul", "wolf_haul", 4.5f),
        ("sfx_wolf_howl", "wolf_howl", 3.5f),
        ("sfx_wolf_haul_distant", "wolf_haul_distant", 5.5f),
        ("sfx_wolf_idle", "wolf_growl", 1.6f),
        ("sfx_wolf_alerted", "wolf_alerted", 1.2f),
        ("sfx_wolf_hit", "wolf_hit", 0.5f),
        ("sfx_wolf_death", "wolf_death", 1.8f),
    };

    static readonly string[] WolfIdles = { "idle_scratch", "idle_stretch", "idle_eat" };

    static void BuildWolf()
    {
        // Unity's AudioMixerGroup has no public constructor and is taken from an AudioMixer asset;
        // this stub's group is made directly and holds only the name "SFX".
        var group = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        foreach (var s in SoundTable)
        {
            GameObject go = Asset(s.Name, s_nonNet, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.maxDistance = 50f;
            src.outputAudioMixerGroup = group;
            ZSFX z = go.AddComponent<ZSFX>();
            // In Unity an AudioClip has no public constructor and its length is read-only (clips
            // come from an import or AudioClip.Create); this stub's clip takes a name and a length
            // here with no sample data.
            z.m_audioClips = new[] { new AudioClip { name = s.Clip, length = s.Length } };
            z.m_maxConcurrentSources = 3;
            go.AddComponent<TimedDestruction>().m_timeout = s.Length + 0.5f;
        }
        GameObject smoke = Asset("vfx_smoke_puff", s_nonNet, false);
        Particles(smoke, new Color(0.5f, 0.5f, 0.5f, 0.6f));
        smoke.AddComponent<TimedDestruction>().m_timeout = 3f;

        var attacks = new List<GameObject>();
        foreach (var a in AttackTable)
        {
            ItemDrop d = Item(a.Name, T.OneHandedWeapon, null, 1, 0f, true);
            ItemDrop.ItemData.SharedData sh = d.m_itemData.m_shared;
            sh.m_damages = new HitData.DamageTypes { m_slash = a.Slash };
            sh.m_attack = new Attack
            {
                m_attackAnimation = a.Anim, m_attackRange = a.Range, m_attackOffset = a.Offset, m_attackHeight = 0.6f,
                m_attackAngle = 60f, m_hitTime = 0.4f, m_duration = 1f,
            };
            sh.m_aiAttackRange = a.AiRange;
            sh.m_aiAttackInterval = a.Interval;
            sh.m_aiAttackMaxAngle = 30f;
            attacks.Add(d.gameObject);
        }

        Material fur = Mat("wolf_fur", new Color(0.55f, 0.55f, 0.58f));
        Mesh mesh = null;
        GameObject wolf = Asset("Wolf", s_net, true, "character");
        wolf.AddComponent<Rigidbody>().mass = 30f;
        CapsuleCollider col = wolf.AddComponent<CapsuleCollider>();
        col.radius = 0.5f;
        col.height = 1.2f;
        col.center = new Vector3(0f, 0.6f, 0f);
        wolf.AddComponent<ZSyncAnimation>();
        GameObject visual = Skeleton(wolf, ref mesh, fur);
        visual.AddComponent<Animator>().runtimeAnimatorController = Controller(attacks.Select(a => a.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation));
        visual.AddComponent<CharacterAnimEvent>();

        // The body it leaves: the same skeleton and mesh, lying a while.
        GameObject rag = Asset("Wolf_ragdoll", s_nonNet, false);
        rag.AddComponent<Ragdoll>();
        Skeleton(rag, ref mesh, fur);

        Humanoid h = wolf.AddComponent<Humanoid>();
        h.m_name = "$enemy_wolf";
        s_words["enemy_wolf"] = "Wolf";
        h.m_faction = Character.Faction.MountainMonsters;
        h.m_health = 80f;
        h.m_speed = 5f;
        h.m_walkSpeed = 2f;
        h.m_runSpeed = 7f;
        h.m_turnSpeed = 200f;
        h.m_runTurnSpeed = 400f;
        h.m_defaultItems = attacks.ToArray();
        h.m_hitEffects = Effects(Find("sfx_wolf_hit"));
        h.m_deathEffects = Effects(rag, Find("sfx_wolf_death"));

        MonsterAI ai = wolf.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_hearRange = 30f;
        ai.m_idleAnimations = new List<string>(WolfIdles);
        ai.m_idleSound = Effects(Find("sfx_wolf_idle"));
        ai.m_alertedEffects = Effects(Find("sfx_wolf_alerted"));
        ai.m_tamable = wolf.AddComponent<Tameable>();
        wolf.AddComponent<Procreation>();

        CharacterDrop drop = wolf.AddComponent<CharacterDrop>();
        drop.m_drops = new List<CharacterDrop.Drop>
        {
            new CharacterDrop.Drop { m_prefab = Find("WolfPelt"), m_amountMin = 1, m_amountMax = 2 },
            new CharacterDrop.Drop { m_prefab = Find("WolfFang"), m_amountMin = 1, m_amountMax = 2, m_chance = 0.5f },
            new CharacterDrop.Drop { m_prefab = Find("TrophyWolf"), m_chance = 0.1f },
        };
    }

    // "Visual" under the root, the bones under it, and "Body" with the skinned mesh; the mesh is
    // made on the first call, bound to this skeleton, and shared by the next.
    static GameObject Skeleton(GameObject root, ref Mesh mesh, Material mat)
    {
        GameObject visual = Child(root, "Visual", Vector3.zero);
        var byName = new Dictionary<string, Transform>();
        var bones = new List<Transform>();
        foreach (var b in WolfBones())
        {
            var t = new GameObject(b.Name).transform;
            t.SetParent(b.Parent == null ? visual.transform : byName[b.Parent], false);
            // The root is at the origin, so its frame is the world's. Limb bones turn their
            // forward across the body (the axis their joints bend about).
            t.position = new Vector3(b.X, b.Y, b.Z);
            t.rotation = t.name.StartsWith("L ") ? Quaternion.Euler(0f, -90f, 0f) : t.name.StartsWith("R ") ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            byName[t.name] = t;
            bones.Add(t);
        }
        SkinnedMeshRenderer smr = Child(visual, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        smr.bones = bones.ToArray();
        smr.rootBone = byName["CG"];
        if (mesh == null) mesh = SkinMesh(smr, bones);
        smr.sharedMesh = mesh;
        smr.sharedMaterial = mat;
        return visual;
    }

    // The skeleton's bones, parent-first, with each "{s}" row made into its left and right bone.
    public static IEnumerable<(string Name, string Parent, float X, float Y, float Z)> WolfBones()
    {
        foreach (var row in BoneTable)
            foreach (int side in Sides(row.Name))
                yield return (Side(row.Name, side), row.Parent == null ? null : Side(row.Parent, side), side < 0 ? -row.X : row.X, row.Y, row.Z);
    }

    static int[] Sides(string name) => name.Contains("{s}") ? new[] { -1, 1 } : new[] { 0 };
    static string Side(string name, int side) => side == 0 ? name : name.Replace("{s}", side < 0 ? "L" : "R");

    static Mesh SkinMesh(SkinnedMeshRenderer smr, List<Transform> bones)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        var w = new List<BoneWeight>();
        var tris = new List<int>();
        foreach (var chain in SkinTable)
            foreach (int side in Sides(chain[0].Bone))
                for (int r = 0; r < chain.Length; r++)
                {
                    Vector3 At(int i) => new Vector3(side < 0 ? -chain[i].X : chain[i].X, chain[i].Y, chain[i].Z);
                    Vector3 centre = At(r);
                    Vector3 axis = (At(Mathf.Min(r + 1, chain.Length - 1)) - At(Mathf.Max(r - 1, 0))).normalized;
                    Vector3 across = Mathf.Abs(Vector3.Dot(axis, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward;
                    Vector3 up = Vector3.Cross(axis, across).normalized;
                    across = Vector3.Cross(up, axis).normalized;
                    int bone = bones.FindIndex(b => b.name == Side(chain[r].Bone, side));
                    int start = v.Count;
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI / 4f;
                        Vector3 off = across * (Mathf.Cos(a) * chain[r].W) + up * (Mathf.Sin(a) * chain[r].H);
                        v.Add(centre + off);
                        n.Add(off.normalized);
                        uv.Add(new Vector2(k / 8f, r / (float)chain.Length));
                        w.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                    }
                    if (r == 0) continue;
                    for (int k = 0; k < 8; k++)
                    {
                        int a0 = start - 8 + k, a1 = start - 8 + (k + 1) % 8, b0 = start + k, b1 = start + (k + 1) % 8;
                        tris.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
                    }
                }
        var mesh = new Mesh { name = "wolf" };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tris, 0);
        mesh.boneWeights = w.ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    // The Animator's clips: standing (the first, looping), walking, running, each attack and idle,
    // which their triggers start.
    static RuntimeAnimatorController Controller(IEnumerable<string> attacks)
    {
        // In Unity an AnimationClip's length and isLooping are read-only, set by its curves and
        // clip settings; this stub sets them in the initializers, and the clips carry no curves.
        var clips = new List<AnimationClip>
        {
            new AnimationClip { name = "Idle", length = 2f, isLooping = true },
            new AnimationClip { name = "Walk", length = 1f, isLooping = true },
            new AnimationClip { name = "Run", length = 0.6f, isLooping = true },
        };
        var triggers = attacks.Concat(WolfIdles).ToList();
        foreach (string t in triggers) clips.Add(new AnimationClip { name = t, length = 1f });
        // Unity's RuntimeAnimatorController cannot be made with new, its animationClips is
        // read-only, and it has no parameters property (that belongs to the editor's
        // AnimatorController); this stub takes the clips and one trigger per attack and idle name
        // directly.
        return new RuntimeAnimatorController
        {
            name = "wolf",
            animationClips = clips.ToArray(),
            parameters = triggers.Select(t => new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger }).ToArray(),
        };
    }
}
