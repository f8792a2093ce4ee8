/*
 * Exercises the wolf damage rules inside the booted game: each test starts from Boot.Fresh, places
 * one wolf through the admin console with Wolf, and measures with Taken the health a player or
 * wolf loses to one blow. That loss is compared against a formula. Expected rebuilds the player's
 * side of the sum (his slash modifier and armour, his frost or fire modifier on the moved share),
 * so each assert isolates the wolf's own factor. Tests that change shared state (grudge, max
 * health, group mode, the static SkipScaling flag) restore it in finally blocks, because every
 * test runs in the same world.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    /// <summary>The damage rules (CombatPatches): bites at the tier, the cap, scripted hits, the Eye, group and Gleipnir.</summary>
    public class CombatTests
    {
        private static Player Me => Player.m_localPlayer;

        // Sends a wolf as the admin does ("hati_spawn 1", "hati_skoll 1") and brings the player beside it.
        private static HatiController Wolf(string spawn)
        {
            // The unlock order runs before the spawn order. Single then demands exactly one live
            // wolf (Unity truthiness drops destroyed ones), so a wolf left over from another test
            // makes this throw.
            Boot.Play("hati_unlock", spawn);
            var hc = HatiController.All.Single(h => h);
            // The player stands two metres ahead of the wolf along its facing, which is where its
            // melee sweep in the first test finds him.
            Me.transform.position = hc.transform.position + hc.transform.forward * 2f;
            return hc;
        }

        // A wolf's bite item hitting the player, built as the game's Attack builds it.
        private static HitData Bite(HatiController hc, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_point = Me.GetCenterPoint();
            // Naming the wolf's Character as attacker is what ties this hit to that wolf's
            // multiplier, share and cap; the SkipScaling test shows the same hit passing through
            // untouched when scaling is off.
            hit.SetAttacker(hc.GetComponent<Character>());
            return hit;
        }

        // What the stand-in leaves of a slash bite of `raw` once the wolf's rules made it `raw × mult`,
        // a FrostShare of it frost (or fire): the player's armour on the slash, his modifiers on both.
        private static float Expected(float raw, float mult, bool fire)
        {
            var mods = Me.GetDamageModifiers();
            float all = raw * mult, share = Cfg.FrostShare.Value;
            // Worked example with FrostShare 0.3, raw 10, mult 2, a slash modifier of 1 and 20
            // armour: all = 20, the slash part is 14 × 60 / 80 = 10.5, the frost part is 6, so the
            // expected loss is 16.5.
            float slash = all * (1f - share) * HitData.DamageModifiers.Multiplier(mods.m_slash) * 60f / (60f + Me.GetBodyArmor());
            return slash + all * share * HitData.DamageModifiers.Multiplier(fire ? mods.m_fire : mods.m_frost);
        }

        /// <summary>
        /// Health before minus health after, so damage comes out positive and a heal would come out
        /// negative.
        /// </summary>
        private static float Taken(System.Action blow)
        {
            float before = Me.GetHealth();
            blow();
            return before - Me.GetHealth();
        }

        [Fact]
        public void HatiBiteOnThePlayerTakesTheDamageOfItsTierAndGrudge()
        {
            Boot.Fresh();
            float max = Me.GetMaxHealth();
            try
            {
                // Grudge 2 and a bronze chest make both the grudge factor and the armour term
                // nonzero, so neither can hide a wrong formula.
                Boot.Play("hati_grudge 2", "give ArmorBronzeChest", "use ArmorBronzeChest");
                // A 400 maximum leaves room for the whole bite to land; the finally block puts the
                // old maximum back.
                Me.SetMaxHealth(400f);
                Me.SetHealth(400f);
                var hc = Wolf("hati_spawn 1");
                // The multiplier is the tier-1 bite over BaseBite, times 1 + grudge ×
                // GrudgeDamagePercent / 100. For example, 20 percent at grudge 2 gives a grudge
                // factor of 1.4.
                Assert.Equal(Tiers.Bite(1) / HatiController.BaseBite * (1f + 2 * Cfg.GrudgeDamagePercent.Value / 100f), hc.DamageMult, 3);
                Assert.True(Me.GetBodyArmor() > 0f);

                // His held bite, swung at the player as the game's Attack does.
                var wolf = hc.GetComponent<Humanoid>();
                var weapon = wolf.GetCurrentWeapon();
                // The attack is cloned from the item's shared data, so giving it a character and
                // weapon here leaves the shared template as it was.
                var attack = weapon.m_shared.m_attack.Clone();
                attack.m_character = wolf;
                attack.m_weapon = weapon;
                // DoMeleeAttack runs the game's own sweep, so the hit passes through every damage
                // patch exactly as a real bite would.
                float taken = Taken(attack.DoMeleeAttack);

                // The weapon's total damage is fed to Expected as pure slash, so this holds while
                // the bite item deals slash alone.
                Assert.Equal(Expected(weapon.GetDamage().GetTotalDamage(), hc.DamageMult, false), taken, 2);
                // m_lastHit holds the hit as it was applied, after part of its slash was moved to
                // frost.
                Assert.True(Me.m_lastHit.m_damage.m_frost > 0f);
            }
            finally
            {
                Boot.Play("hati_grudge 0");
                Me.SetMaxHealth(max);
            }
        }

        [Fact]
        public void OneHitTakesAtMostTheTiersShareOfTheMaxHealth()
        {
            Boot.Fresh();
            var hc = Wolf("hati_spawn 2");
            // The cap is the tier-2 entry of MaxHitByTier as a percent of max health. For example,
            // 35 on 100 health caps a single hit at 35.
            float cap = Cfg.TierValue(Cfg.MaxHitByTier, 2, 0f) / 100f * Me.GetMaxHealth();
            // Guard: the uncapped bite must lie above the cap, or the next assert would pass
            // without proving any capping.
            Assert.True(Expected(25f, hc.DamageMult, false) > cap);

            Assert.Equal(cap, Taken(() => Me.Damage(Bite(hc, 25f))), 2);
        }

        [Fact]
        public void ScriptedHitUnderSkipScalingIsLeftAlone()
        {
            Boot.Fresh();
            var hc = Wolf("hati_spawn 2");
            var hit = Bite(hc, 80f);
            float taken;
            // SkipScaling is static, and the finally resets it even if Damage throws; a leaked
            // true would switch off scaling for every later test.
            CombatPatches.SkipScaling = true;
            try { taken = Taken(() => Me.Damage(hit)); }
            finally { CombatPatches.SkipScaling = false; }

            // Not multiplied, no frost, not capped (35 % of 100).
            Assert.Equal(80f, taken, 2);
            // The hit object itself shows that no share was moved to frost.
            Assert.Equal(0f, hit.m_damage.m_frost);
        }

        [Fact]
        public void EyeOfHatiStopsTheDreadOfTheHowl()
        {
            Boot.Fresh();
            var hc = Wolf("hati_spawn 0");
            var at = Me.transform.position;
            // Invariant culture keeps a decimal point in the console arguments whatever the
            // machine's locale.
            string x = (at.x + 2f).ToString(CultureInfo.InvariantCulture), z = at.z.ToString(CultureInfo.InvariantCulture);
            // Bob, beside him without the Eye, shows that the shock landed with its Dread.
            Boot.Play($"join Bob {x} {z}", "give HatiEye", "use HatiEye", "hati_howl", "wait 2");
            // Single with the truthiness check requires exactly one live Bob.
            var bob = Player.GetAllPlayers().Single(p => p && p.GetPlayerName() == "Bob");

            Assert.True(HatiItems.HasEye(Me));
            Assert.True(bob.GetSEMan().HaveStatusEffect(HatiPlugin.FearHash));
            // The Eye keeps the effect off its wearer only; Bob, beside him, still gets it.
            Assert.False(Me.GetSEMan().HaveStatusEffect(HatiPlugin.FearHash));
        }

        [Fact]
        public void BurningWolfTurnsItsShareToFire()
        {
            Boot.Fresh();
            var hc = Wolf("hati_skoll 1");
            // Both flags are checked first, so a failure here points at the spawn and not at the
            // damage rule.
            Assert.True(hc.Skoll && hc.Fire);
            var hit = Bite(hc, 10f);
            float taken = Taken(() => Me.Damage(hit));

            // With fire set, Expected applies the player's fire modifier to the share instead of
            // frost.
            Assert.Equal(Expected(10f, hc.DamageMult, true), taken, 2);
            Assert.True(hit.m_damage.m_fire > 0f);
            Assert.Equal(0f, hit.m_damage.m_frost);
        }

        [Fact]
        public void CustomGroupAddsDamageAndToughnessPerExtraPlayer()
        {
            Boot.Fresh();
            // The configured group mode is saved so the finally can put it back for the other
            // tests.
            var mode = Cfg.GroupMode.Value;
            try
            {
                Cfg.GroupMode.Value = GroupScaling.Custom;
                var hc = Wolf("hati_spawn 0");
                var at = Me.transform.position;
                // Bob joins three metres away, which makes exactly one extra player near the wolf.
                Boot.Play(string.Format(CultureInfo.InvariantCulture, "join Bob {0} {1}", at.x + 3f, at.z));
                // One extra player adds GroupDamagePercent once. For example, 25 percent gives a
                // factor of 1.25 on top of the wolf's own multiplier.
                float more = 1f + Cfg.GroupDamagePercent.Value / 100f;

                Assert.Equal(Expected(20f, hc.DamageMult * more, false), Taken(() => Me.Damage(Bite(hc, 20f))), 2);

                var wolf = hc.GetComponent<Character>();
                float before = wolf.GetHealth();
                Boot.Play("hit Hati 100");
                float slash = HitData.DamageModifiers.Multiplier(wolf.GetDamageModifiers().m_slash);
                // Toughness divides the damage the wolf takes rather than adding health. For
                // example, 100 slash at modifier 1 with GroupHealthPercent 50 costs 100 / 1.5 ≈
                // 66.67.
                Assert.Equal(100f * slash / (1f + Cfg.GroupHealthPercent.Value / 100f), before - wolf.GetHealth(), 2);
            }
            finally { Cfg.GroupMode.Value = mode; }
        }

        [Fact]
        public void HatiBoundByGleipnirTakesTheBonus()
        {
            Boot.Fresh();
            var hc = Wolf("hati_spawn 0");
            var wolf = hc.GetComponent<Character>();
            // Health is set to half of the GleipnirHealth fraction of max, well below that mark,
            // before the bind is asked for.
            wolf.SetHealth(wolf.GetMaxHealth() * Cfg.GleipnirHealth.Value * 0.5f);
            hc.RequestBind(1);
            Assert.True(hc.Gleipnir);

            float before = wolf.GetHealth();
            Boot.Play("hit Hati 20");
            float slash = HitData.DamageModifiers.Multiplier(wolf.GetDamageModifiers().m_slash);
            // GleipnirDamageBonus is a plain fraction, not a percent: a bonus of 0.5 turns 20
            // slash at modifier 1 into 30 lost.
            Assert.Equal(20f * slash * (1f + Cfg.GleipnirDamageBonus.Value), before - wolf.GetHealth(), 2);
        }
    }
}
