/*
 * Exercises the wolf gear the way a player gets it through the console: brewing and using the Eye,
 * the two capes, trophy glows, forge-gated armour tiers and quality, converting the old pelt, the
 * full-set bonuses and the Shadow Step. The helpers count stacks by prefab, fetch status effects
 * by the stable hash of their name, and find the Eye's light among the player's children. Tests
 * that start a night read their values, then call Dawn, and only then assert, so the night is
 * settled within the test that began it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class GearTests
    {
        private static Player Me => Player.m_localPlayer;
        private static string Text(string key) => Localization.instance.Localize(key);
        private static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        /// <summary>
        /// Returns null when the player lacks the effect, which the set tests rely on.
        /// </summary>
        private static StatusEffect Effect(string name) => Me.GetSEMan().GetStatusEffect(name.GetStableHashCode());
        /// <summary>
        /// Returns null when no light of that name exists, so callers check it before reading
        /// enabled.
        /// </summary>
        private static Light EyeLight() => Me.GetComponentsInChildren<Light>().FirstOrDefault(l => l.name == "Hati_EyeLight");

        // A night begun here is judged at its dawn here, not in the next test (the dawn sets the Veille and the grudge).
        private static void Dawn() => Boot.Play("tod 0.5", "wait 1.1");

        // The three T0 pieces, worn; the last one is left in the bag when told.
        private static void Wear(bool legs = true)
        {
            // Helm and chest are always equipped; the legs are given but only equipped when asked
            // for.
            Boot.Play("give HatiHelm_T0", "give HatiChest_T0", "give HatiLegs_T0", "use HatiHelm_T0", "use HatiChest_T0");
            if (legs) Boot.Play("use HatiLegs_T0");
        }

        [Fact]
        public void EyeOfHatiIsBrewedAndLightsThePlayerOnlyByNight()
        {
            Boot.Fresh();
            // The cauldron and the ingredients are placed before crafting, since the recipe needs
            // both.
            Boot.Play("give TrophyHati", "give Honey 5", "give Crystal", "spawn piece_cauldron", "craft HatiEye");
            // A single craft yields EyeAmount Eyes.
            Assert.Equal(Cfg.EyeAmount.Value, Count(HatiItems.Eye));

            string shown = Boot.Play("use HatiEye");
            Assert.Contains(Text("$hati_eye_start"), shown);
            // The effect starts with nearly the whole EyeSeconds left, within a second of it.
            Assert.True(Effect("SE_HatiEye").GetRemainingTime() > Cfg.EyeSeconds.Value - 1f);
            // By day the light is either absent or off.
            Assert.False(EyeLight() && EyeLight().enabled);

            Boot.Play("tod 0.9", "wait 0.2");
            // The night reading is kept before Dawn so the assert can run after the night is
            // closed.
            bool litByNight = EyeLight() && EyeLight().enabled;
            Dawn();
            Assert.True(litByNight);
            Assert.False(EyeLight().enabled);
        }

        [Fact]
        public void HatiCapeRaisesSneakAndSkollCapeResistsFireOnly()
        {
            Boot.Fresh();
            float sneak = Me.GetSkillLevel(Skills.SkillType.Sneak);
            Boot.Play("spawn piece_workbench", "give HatiPelt 6", "give WolfPelt 4", "give Silver 6", "craft CapeHati", "use CapeHati");
            // The Hati cape adds CapeSneak to the sneak level.
            Assert.Equal(sneak + Cfg.CapeSneak.Value, Me.GetSkillLevel(Skills.SkillType.Sneak));
            // Hati's cape keeps the wolf cape's frost resistance it was cloned from.
            Assert.Equal(HitData.DamageModifier.Resistant, Me.GetDamageModifiers().GetModifier(HitData.DamageType.Frost));

            Boot.Play("give SkollPelt 4", "give SurtlingCore 2", "craft CapeSkoll", "use CapeSkoll");
            // Equipping the Sköll cape replaces the Hati cape, so the sneak bonus and the frost
            // resistance both go.
            Assert.Equal(sneak, Me.GetSkillLevel(Skills.SkillType.Sneak));
            HitData.DamageModifiers mods = Me.GetDamageModifiers();
            Assert.Equal(HitData.DamageModifier.Resistant, mods.GetModifier(HitData.DamageType.Fire));
            Assert.Equal(HitData.DamageModifier.Normal, mods.GetModifier(HitData.DamageType.Frost));
        }

        [Fact]
        public void TrophiesOfSkollAndManagarmrGlowOnTheGroundAndHatisDoesNot()
        {
            Boot.Fresh();
            Boot.Play("spawn TrophyHati", "spawn TrophySkoll", "spawn TrophyManagarmr");
            // Finds the single drop of that prefab and returns its one Light, or null if it has
            // none; SingleOrDefault throws if it has two.
            Light Glow(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Single(i => Utils.GetPrefabName(i.gameObject) == prefab).GetComponentsInChildren<Light>().SingleOrDefault();
            Assert.Null(Glow(HatiItems.Trophy));
            Assert.Equal(new Color(1f, 0.5f, 0.15f), Glow(HatiItems.SkollTrophy).color);
            Assert.Equal(new Color(0.85f, 0.7f, 1f), Glow(HatiItems.ManaTrophy).color);
        }

        [Fact]
        public void ArmourTierNeedsItsForgeLevelAndGainsArmourWithQuality()
        {
            Boot.Fresh();
            Boot.Play("spawn forge", "give HatiPelt 13", "give Bronze 8", "give Iron 20", "craft HatiChest_T1", "use HatiChest_T1");
            // A T1 chest at quality 1 gives 11 armour.
            Assert.Equal(11f, Me.m_chestItem.GetArmor());

            // T2 asks for a level-2 forge: refused at level 1 with everything else at hand.
            Boot.Play("craft HatiChest_T2");
            Assert.Equal(0, Count("HatiChest_T2"));

            // forge_ext1 raises the forge to level 2, and crafting T1 again with the chest worn
            // upgrades it to quality 2: 2 more armour per level.
            Boot.Play("spawn forge_ext1", "craft HatiChest_T1");
            Assert.Equal(2, Me.m_chestItem.m_quality);
            Assert.Equal(13f, Me.m_chestItem.GetArmor());
        }

        [Fact]
        public void OldPeltConvertsAtAWorkbench()
        {
            Boot.Fresh();
            Boot.Play("give HatiPelt_T4 2", "craft HatiPelt");
            // Without a workbench nearby, nothing is converted.
            Assert.Equal(0, Count(HatiItems.Pelt));

            Boot.Play("spawn piece_workbench", "craft HatiPelt");
            Assert.Equal(1, Count(HatiItems.Pelt));
            // Each craft turns one old pelt into one new pelt, so of the two given, one is left
            // over.
            Assert.Equal(1, Count(HatiItems.OldPeltOf(4)));
        }

        [Fact]
        public void FullSetGivesMoreSpeedAndStaminaByNightThanByDay()
        {
            Boot.Fresh();
            Wear(legs: false);
            // With only two pieces worn, the set effect is absent.
            Assert.Null(Effect("SE_HatiSet"));

            Boot.Play("use HatiLegs_T0", "tod 0.9", "wait 0.2");
            var set = (SE_Stats)Effect("SE_HatiSet");
            // The night values are read before Dawn resets them.
            float speed = set.m_speedModifier, regen = set.m_staminaRegenMultiplier;
            Dawn();
            // The speed percent becomes a fraction (15 gives 0.15), and regen is 1 + percent /
            // 100; by day regen falls back to 1.
            Assert.Equal(Cfg.SetSpeedNight.Value / 100f, speed, 4);
            Assert.Equal(1f + Cfg.SetStaminaRegenNight.Value / 100f, regen, 4);
            Assert.Equal(Cfg.SetSpeedDay.Value / 100f, set.m_speedModifier, 4);
            Assert.Equal(1f, set.m_staminaRegenMultiplier, 4);
        }

        [Fact]
        public void ShadowStepMovesThePlayerCostsStaminaAndCoolsDown()
        {
            Boot.Fresh();
            Wear();
            // Any earlier step's cooldown is over.
            Boot.Play("wait 20", "tod 0.9", "wait 0.2");
            Vector3 from = Me.transform.position;
            float stamina = Me.GetStamina();

            Boot.Play($"key {Cfg.StepKey.Value}", "wait 0.3");
            Vector3 to = Me.transform.position;
            // The ground distance must lie between StepDistance minus half a metre and a hair over
            // it: the step may stop short but never overshoot.
            Assert.InRange(Vector3.Distance(Geo.Flat(from), Geo.Flat(to)), Cfg.StepDistance.Value - 0.5f, Cfg.StepDistance.Value + 0.05f);
            Assert.Equal(stamina - Cfg.StepStamina.Value, Me.GetStamina(), 1);
            StatusEffect cd = Effect("SE_HatiStepCooldown");
            // The cooldown starts at the night value, less at most one second already elapsed.
            Assert.InRange(cd.GetRemainingTime(), Cfg.StepCooldownNight.Value - 1f, Cfg.StepCooldownNight.Value);

            // A second press within the cooldown is refused: no move, no stamina.
            string shown = Boot.Play($"key {Cfg.StepKey.Value}", "wait 0.3");
            Vector3 after = Me.transform.position;
            float left = Me.GetStamina();
            Dawn();
            // The refusal message is formatted with the cooldown rounded to whole seconds.
            Assert.Contains(Localization.instance.Localize("$hati_step_cd", Cfg.StepCooldownNight.Value.ToString("0")), shown);
            Assert.True(Vector3.Distance(to, after) < 0.01f);
            // Stamina stays at the value left by the first step, so the refused press cost
            // nothing.
            Assert.Equal(stamina - Cfg.StepStamina.Value, left, 1);
        }

        [Fact]
        public void ShadowStepPressedWithoutTheFullSetIsNotKeptForLater()
        {
            Boot.Fresh();
            Wear(legs: false);
            Boot.Play("wait 20");
            Vector3 from = Me.transform.position;

            // The set is completed on the very next frame, inside the press's buffer time.
            Boot.Play($"key {Cfg.StepKey.Value}", "use HatiLegs_T0", "wait 0.5");
            Assert.NotNull(Effect("SE_HatiSet"));
            Assert.True(Vector3.Distance(from, Me.transform.position) < 0.01f);
            // Full stamina and no cooldown show that no step was paid for.
            Assert.Equal(Me.GetMaxStamina(), Me.GetStamina());
            Assert.Null(Effect("SE_HatiStepCooldown"));
        }
    }
}
