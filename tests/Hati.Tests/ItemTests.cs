/*
 * Runs admin console orders in a live game through Boot and checks the mod's items. It covers the
 * binding item on a weakened or a healthy wolf, the sun item outside an eclipse, an ordinary mead,
 * and the forge upgrade of a worn helm. Each test starts from Boot.Fresh. The wolf tests share
 * HuntingHati, which spawns the real wolf, puts the local player beside it and starts the hunt.
 * Count reads the local inventory, so each test sees what a use or craft took and what it left.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class ItemTests
    {
        private static Player Me => Player.m_localPlayer;
        private static string Text(string key) => Localization.instance.Localize(key);
        /// <summary>
        /// Adds up the stack sizes of every item whose drop prefab has this name. Items without a
        /// drop prefab are skipped, so an absent item counts 0.
        /// </summary>
        private static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // Hati called by the admin order, hunting, with the local player standing 5 m from him.
        private static HatiController HuntingHati()
        {
            Boot.Play("hati_unlock", "hati_spawn", "wait 1");
            // Single fails the test unless the spawn left exactly one real wolf. Fakes and wolves
            // without a network object are excluded.
            HatiController hati = HatiController.All.Single(h => h && h.Zdo != null && !h.Fake);
            Vector3 pos = hati.transform.position + new Vector3(5f, 0f, 0f);
            // The ground height at the spot 5 m along x keeps the player from standing in the air
            // or under the terrain.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            Me.transform.position = pos;
            // The hunt is ordered only once the player stands beside him, and the next line
            // requires him to be active.
            Boot.Play("hati_hunt");
            Assert.True(hati.Active);
            return hati;
        }

        [Fact]
        public void GleipnirBindsAWeakenedHatiOnceAndIsUsedUp()
        {
            Boot.Fresh();
            HatiController hati = HuntingHati();
            // Two bindings are given so the second use can meet the once-per-fight refusal. The
            // 320 hit has to bring his health under the configured Gleipnir threshold, which is
            // checked before any use.
            Boot.Play("give HatiGleipnir 2", "hit Hati 320");
            Assert.True(hati.HealthFraction < Cfg.GleipnirHealth.Value);

            string shown = Boot.Play("use HatiGleipnir");
            Assert.Contains(Text("$hati_gleipnir_ok"), shown);
            Assert.True(hati.Bound);
            Assert.True(hati.BindUsed);
            // One of the two remains, so a successful bind consumes exactly one.
            Assert.Equal(1, Count("HatiGleipnir"));

            // Once per fight: the second one is refused and kept.
            shown = Boot.Play("use HatiGleipnir");
            Assert.Contains(Text("$hati_gleipnir_used"), shown);
            Assert.Equal(1, Count("HatiGleipnir"));
        }

        [Fact]
        public void GleipnirOnAHealthyHatiIsRefusedAndKept()
        {
            Boot.Fresh();
            HatiController hati = HuntingHati();
            // With no hit he is still at full health, above the threshold, so the bind is refused
            // and the item stays.
            string shown = Boot.Play("give HatiGleipnir", "use HatiGleipnir");
            Assert.Contains(Text("$hati_gleipnir_strong"), shown);
            Assert.False(hati.Bound);
            Assert.False(hati.BindUsed);
            Assert.Equal(1, Count("HatiGleipnir"));
        }

        [Fact]
        public void SunstoneIsRefusedOutsideTheEclipse()
        {
            Boot.Fresh();
            HatiController hati = HuntingHati();
            // The hunt alone starts no eclipse, so the sun item meets its refusal case.
            Assert.False(hati.Eclipse);
            string shown = Boot.Play("give HatiSolarsteinn", "use HatiSolarsteinn");
            Assert.Contains(Text("$hati_sunstone_eclipse"), shown);
            Assert.False(hati.Revealed);
            Assert.Equal(1, Count("HatiSolarsteinn"));
        }

        [Fact]
        public void AnOrdinaryItemIsConsumedAsBefore()
        {
            Boot.Fresh();
            // Two meads are given and one is used. The effect must apply and exactly one must
            // remain, so the item handling leaves ordinary items alone.
            Boot.Play("give MeadFrostResist 2", "use MeadFrostResist");
            Assert.Contains(Me.GetSEMan().GetStatusEffects(), se => se.name == "Potion_frostresist");
            Assert.Equal(1, Count("MeadFrostResist"));
        }

        // A forge at level 2 (one extension beside it) and the iron of the upgrade to T2.
        private static void Forge()
        {
            Boot.Play("spawn forge", "spawn forge_ext1", "give Iron 20");
            // A forge standing alone would be level 1. The extension spawned beside it must bring
            // it to 2 for the T2 craft to run.
            Assert.Equal(2, CraftingStation.s_allStations.Single(s => s && s.m_name == "$piece_forge").GetLevel());
        }

        [Fact]
        public void UpgradeTakesTheUnwornHelmBeforeTheWornOne()
        {
            Boot.Fresh();
            Forge();
            // Two T1 helms are given and one is worn through use. The other stays unworn in the
            // bag.
            Boot.Play("give HatiHelm_T1", "give HatiHelm_T1", "use HatiHelm_T1");
            ItemDrop.ItemData worn = Me.m_helmetItem;
            Assert.NotNull(worn);

            Boot.Play("craft HatiHelm_T2");
            Assert.Equal(1, Count("HatiHelm_T2"));
            Assert.Equal(1, Count("HatiHelm_T1"));
            // The worn helm is the same object, still equipped and still in the inventory, so the
            // craft took the unworn copy.
            Assert.Same(worn, Me.m_helmetItem);
            Assert.Contains(worn, Me.GetInventory().GetAllItems());
        }

        [Fact]
        public void UpgradeFromALoneWornHelmUnequipsIt()
        {
            Boot.Fresh();
            Forge();
            // Here the only T1 is crafted from pelts and bronze and then worn.
            Boot.Play("give HatiPelt 4", "give Bronze 5", "craft HatiHelm_T1", "use HatiHelm_T1");
            Assert.NotNull(Me.m_helmetItem);

            Boot.Play("craft HatiHelm_T2");
            Assert.Equal(1, Count("HatiHelm_T2"));
            Assert.Equal(0, Count("HatiHelm_T1"));
            // The lone T1 was consumed, so the helm slot is emptied rather than left on a removed
            // item.
            Assert.Null(Me.m_helmetItem);
        }
    }
}
