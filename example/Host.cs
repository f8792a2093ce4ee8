// The start's host: it does the game's part around the plug-in. It loads HatiPlugin as BepInEx does,
// builds the game's world through the stand-ins, raises Jotunn's events when the game would, runs
// frames, and takes lines typed into the game's console.
using System.IO;
using BepInEx;
using Hati;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public const float FrameTime = 0.05f;
        public static HatiPlugin Plugin;
        public static GameObject World;

        // The plug-in is loaded once a process (its patches and registrations are process-wide); the
        // world is built once after it, as the game boots after BepInEx.
        public static void Boot()
        {
            if (Plugin) return;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<HatiPlugin>();
            HostOutput.Write("Config : " + Plugin.Config.ConfigFilePath + (File.Exists(Plugin.Config.ConfigFilePath) ? " (écrit)" : " (absent)"));

            World = new GameObject("_GameMain");
            World.AddComponent<ZNet>();
            World.AddComponent<ZNetScene>();
            World.AddComponent<ObjectDB>();
            World.AddComponent<ZoneSystem>();
            World.AddComponent<Game>();
            World.AddComponent<MessageHud>();
            World.AddComponent<Console>();
            World.AddComponent<Hud>();
            World.AddComponent<MusicMan>();
            World.AddComponent<RandEventSystem>();
            World.AddComponent<InventoryGui>();
            Vanilla.Build();
            new GameObject("EnvMan").AddComponent<EnvMan>();
            // The world is in its second day, in the morning.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 1.3);
            CreatureManager.Instance.RaiseVanillaCreaturesAvailable();
            ItemManager.Instance.RegisterItemsInObjectDB();
            PrefabManager.Instance.RegisterToZNetScene();
            var player = SpawnLocalPlayer("Joueur", Vector3.zero);
            // The game's camera stays behind the local player.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            cam.AddComponent<SunShafts>();
            cam.transform.SetParent(player.transform, false);
            cam.transform.localPosition = new Vector3(0f, 2f, -4f);
            Frames(1f);
            var parts = new System.Collections.Generic.List<string>();
            foreach (var c in ZNet.instance.GetComponents<MonoBehaviour>()) parts.Add(c.GetType().Name);
            HostOutput.Write("Monde : " + string.Join(", ", parts));
        }

        public static Player SpawnLocalPlayer(string name, Vector3 pos)
        {
            var p = SpawnPlayer(name, 1, pos);
            p.SetLocalPlayer();
            return p;
        }

        // A player standing on the ground, fed (100 health).
        public static Player SpawnPlayer(string name, long id, Vector3 pos)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
            var p = go.AddComponent<Player>();
            p.m_playerName = name;
            p.m_health = 100f;
            p.m_playerID = id;
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            go.transform.position = pos;
            go.SetActive(true);
            return p;
        }

        public static void Frames(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameTime) Engine.Frame(FrameTime);
        }

        // One line typed into the game's console: the mod's commands, else the host's.
        public static void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            HostOutput.Write("> " + line);
            var a = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (!CommandManager.Instance.TryRunCommand(line))
            {
                try
                {
                    if (!HostCommands.TryRun(a[0].ToLowerInvariant(), a)) HostOutput.Write("Commande inconnue : " + a[0]);
                }
                catch (System.Exception e) when (e is System.FormatException || e is System.IndexOutOfRangeException || e is System.ArgumentException)
                {
                    HostOutput.Write("Usage : " + a[0] + " — " + e.Message);
                }
            }
            Engine.Frame(FrameTime);
        }
    }
}
