using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class TreeTests
    {
        private static Vector3 At(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        private static GameObject Put(string prefab, float x, float z, float yaw = 0f) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At(x, z), Quaternion.Euler(0f, yaw, 0f));

        // A hunting (or stalking) Hati, in the given tree mode.
        private static HatiController Hunter(TreeMode mode, bool hunt = true)
        {
            Boot.Fresh();
            // Early in the night, before the watcher's hour, so that the spawned Hati is the one found.
            string o = Boot.Play("tod 0.77", "hati_unlock", "hati_spawn", "wait 2");
            if (hunt) o += Boot.Play("hati_hunt", "wait 0.2");
            HatiController hc = HatiController.All.FirstOrDefault(h => h && h.Zdo != null);
            Assert.True(hc, o);
            Assert.Equal(hunt ? Phase.Hunt : Phase.Stalk, hc.CurrentPhase);
            Cfg.Trees.Value = mode;
            return hc;
        }

        // He runs 3 s at the player (at the centre) from 40 m north, through a tree standing at 30 m;
        // he stops to bite some 13 m short of him. Returns the log.
        private static string Chase(HatiController hc)
        {
            hc.transform.position = At(0f, 40f);
            return Boot.Play("wait 3");
        }

        private static void Run(System.Action test)
        {
            Boot.Up();
            TreeMode old = Cfg.Trees.Value;
            try { test(); }
            finally { Cfg.Trees.Value = old; }
        }

        [Fact]
        public void SmashFellsTheTreeInHisPathAndPassesLogs() => Run(() =>
        {
            HatiController hc = Hunter(TreeMode.Smash);
            GameObject tree = Put("Beech1", 0f, 30f);
            Put("Beech_log", 0f, 20f, 90f);
            string log = Chase(hc);
            Assert.False(tree);
            Assert.Contains("Hati abat un arbre (Beech1).", log);
            Assert.Equal(2, Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Length);
            Assert.Single(Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None),
                d => d.m_destructibleType == Destructible.DestructibleType.Tree);
            // Through the stump, the fallen trunk and the log lying across his way.
            Assert.True(hc.transform.position.z < 18f, "Hati en " + hc.transform.position);
        });

        [Fact]
        public void StalkingHatiFellsNoTree() => Run(() =>
        {
            HatiController hc = Hunter(TreeMode.Smash, false);
            Vector3 p = hc.transform.position;
            GameObject tree = Put("Beech1", p.x + 2f, p.z);
            string log = Boot.Play("wait 1");
            Assert.True(tree);
            Assert.DoesNotContain("abat un arbre", log);
        });

        [Fact]
        public void SmashSparesTreesNearBuildingsAndPassesThem() => Run(() =>
        {
            // The workbench's base zone (20 m) ends 20 m from the tree, out of his way; the forge, a
            // construction alone, stands 10 m from it.
            foreach (var (building, x) in new[] { ("piece_workbench", 40f), ("forge", 10f) })
            {
                HatiController hc = Hunter(TreeMode.Smash);
                GameObject tree = Put("Beech1", 0f, 30f);
                Put(building, x, 30f);
                string log = Chase(hc);
                Assert.True(tree, building);
                Assert.DoesNotContain("abat un arbre", log);
                Assert.True(hc.transform.position.z < 25f, building + " : Hati en " + hc.transform.position);
            }
        });

        [Fact]
        public void GhostFellsNothingAndPassesEverything() => Run(() =>
        {
            HatiController hc = Hunter(TreeMode.Ghost);
            GameObject tree = Put("Beech1", 0f, 30f);
            Put("Beech_log", 0f, 20f, 90f);
            string log = Chase(hc);
            Assert.True(tree);
            Assert.DoesNotContain("abat un arbre", log);
            Assert.True(hc.transform.position.z < 18f, "Hati en " + hc.transform.position);
        });

        [Fact]
        public void OffLeavesTheTreeStandingAndItBlocksHim() => Run(() =>
        {
            HatiController hc = Hunter(TreeMode.Off);
            GameObject tree = Put("Beech1", 0f, 30f);
            string log = Chase(hc);
            Assert.True(tree);
            Assert.DoesNotContain("abat un arbre", log);
            Assert.True(hc.transform.position.z > 30f, "Hati en " + hc.transform.position);
        });
    }
}
