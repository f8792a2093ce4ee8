using System;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using Xunit;

// The stand-ins hold the world in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hati.Tests
{
    /// <summary>
    /// The start's boot, shared by the tests: the plug-in is loaded and the world built once a
    /// process, as the start does; each test plays console lines and reads what was printed.
    /// </summary>
    internal static class Boot
    {
        private static readonly StringBuilder Printed = new StringBuilder();
        internal static string BootLog;

        /// <summary>The world state that the server's runtime holds and saves.</summary>
        private static readonly System.Reflection.FieldInfo StateField =
            typeof(HatiRuntime).GetField("_state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        internal static HatiState State => (HatiState)StateField.GetValue(HatiRuntime.Instance);

        /// <summary>Puts back a world state taken with JsonUtility.ToJson(State), in memory and on disk.</summary>
        internal static void RestoreState(string saved)
        {
            var s = UnityEngine.JsonUtility.FromJson<HatiState>(saved);
            s.Path = State.Path;
            StateField.SetValue(HatiRuntime.Instance, s);
            s.Save();
        }

        internal static void Up()
        {
            if (Host.Plugin) return;
            System.Console.SetOut(new StringWriter(Printed));
            // Each run starts from a new config and world state, as on a clean checkout.
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hati-tests-" + Guid.NewGuid().ToString("N"));
            Host.Boot();
            BootLog = Printed.ToString();
        }

        /// <summary>
        /// Boots once, then clears what earlier tests left: creatures, pieces, trees and items in
        /// the world, joined players, the local player's items, effects and health, the forced time;
        /// the world is brought back to a morning, with the local player at the centre.
        /// </summary>
        internal static void Fresh()
        {
            Up();
            foreach (var go in UnityEngine.Object.FindObjectsByType<UnityEngine.GameObject>(UnityEngine.FindObjectsSortMode.None))
                if (go.transform.parent == null && go.GetComponent<ZNetView>() && go != Player.m_localPlayer.gameObject)
                    ZNetScene.instance.Destroy(go);
            ZNet.instance.m_peers.Clear();
            var p = Player.m_localPlayer;
            foreach (var item in p.GetInventory().GetAllItems().ToArray()) if (item.m_equipped) p.UnequipItem(item, false);
            p.GetInventory().GetAllItems().Clear();
            foreach (var se in p.GetSEMan().GetStatusEffects().ToArray()) p.GetSEMan().RemoveStatusEffect(se.NameHash());
            p.transform.position = new UnityEngine.Vector3(0f, ZoneSystem.instance.GetGroundHeight(UnityEngine.Vector3.zero), 0f);
            p.m_dead = false;
            p.SetHealth(p.GetMaxHealth());
            p.SetSleeping(false);
            EnvMan.instance.m_debugTimeOfDay = false;
            double len = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(len * (System.Math.Floor(ZNet.instance.GetTimeSeconds() / len) + 1.3));
            FireSnuff.TorchLockUntil = 0f;
            // Past one server tick of the runtime, so a night begun earlier is judged here.
            Host.Frames(1.1f);
            // Each test draws the same dice, whatever ran before it.
            UnityEngine.Random.InitState(7);
        }

        /// <summary>
        /// Removes the wolves' world records, which outlive their objects and would refuse the
        /// next spawn, and forgets the player's last death; with unlock, lifts the limit of one
        /// visit per cycle as `hati_unlock` does.
        /// </summary>
        internal static void ClearWolves(bool unlock = false)
        {
            var wolves = HatiSpawner.Wolves().Select(w => w.name.GetStableHashCode()).ToList();
            foreach (var z in ZDOMan.instance.m_objectsByID.Values.Where(z => wolves.Contains(z.m_prefab)).ToList())
                ZDOMan.instance.DestroyZDO(z);
            HatiRuntime.LastDeath = -9999f;
            if (unlock) Play("hati_unlock");
        }

        /// <summary>Plays console lines as the start does and returns what they printed.</summary>
        internal static string Play(params string[] lines)
        {
            Up();
            int from = Printed.Length;
            foreach (var line in lines) Host.Run(line);
            return Printed.ToString(from, Printed.Length - from);
        }
    }
}
