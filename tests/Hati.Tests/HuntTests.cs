/*
 * Plays whole hunts in the booted world and checks the rules under them. Begin and End bracket
 * each test. Begin saves the world state as JSON and makes the player nearly unkillable. End
 * revives him, restores his max health from the shared _max field, clears wolves and restores the
 * saved state, so a hunt's grudge, Veille or Sköll mark never reach the next test. Join adds named
 * players at ground points, and Hold pins two players on opposite sides of a moving wolf while
 * frames run, so targeting can be measured at chosen ranges.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    /// <summary>
    /// The hunt as the start plays it: the shadow pack and the bites, death with its drops
    /// and the Sköll roll, and the rules they rest on: the target among players, the stomp's ring and
    /// blow, the fire ring's band, the soul heal, the overtime and the flight at dawn.
    /// </summary>
    public class HuntTests
    {
        private static HatiState State => Boot.State;
        private static Player Me => Player.m_localPlayer;
        private static string Say(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// Invariant culture keeps a decimal point in the coordinates whatever the locale.
        /// </summary>
        private static string At(Vector3 p) => System.FormattableString.Invariant($"{p.x} {p.z}");


        /// <summary>
        /// Set by Begin and read by End, so End is only meaningful after a Begin in the same test.
        /// </summary>
        private static float _max;

        // A fresh morning with no wolf, the player tough enough to stand the whole fight; returns
        // the world state to put back.
        private static string Begin()
        {
            Boot.Fresh();
            Boot.ClearWolves();
            _max = Me.GetMaxHealth();
            // 100000 health lets the player stand through bites and stomps during the long waits.
            Me.SetMaxHealth(100000f);
            Me.SetHealth(100000f);
            // The state is snapshotted as JSON and handed back to End through the test's saved
            // string.
            return JsonUtility.ToJson(State);
        }

        // Back to a morning with the player and the world state as they were.
        private static void End(string saved)
        {
            // The dead flag is cleared so the player is usable again after the test.
            Me.m_dead = false;
            Me.SetMaxHealth(_max);
            Boot.Fresh();
            Boot.ClearWolves();
            Boot.RestoreState(saved);
        }

        private static Player Join(string name, Vector3 at)
        {
            Boot.Play("join " + name + " " + At(at));
            return Player.GetAllPlayers().Single(p => p && p.GetPlayerName() == name);
        }

        // ---------------------------------------------------------------- the hunt through the start

        [Fact]
        public void NightHuntBringsThePackHatiBitesAndKilledHeDropsHisSpoilsAndRollsForSkoll()
        {
            string saved = Begin();
            float chance = Cfg.SkollChanceBase.Value;
            Character hati = null;
            int bites = 0;
            // A bite is his held attack; his moves strike as scripted hits.
            System.Action<float, Character> seen = (d, a) => { if (a && a == hati && !CombatPatches.SkipScaling) bites++; };
            try
            {
                // A 100 percent chance makes the Sköll roll certain, so the mark can be asserted.
                Cfg.SkollChanceBase.Value = 100f;
                string printed = Boot.Play("tod 0.9", "hati_unlock", "hati_spawn 0", "hati_hunt");
                var hc = HatiController.All.Single();
                hati = hc.GetComponent<Character>();
                Assert.Equal(Phase.Hunt, hc.CurrentPhase);
                Assert.Contains("[Center] " + Say("$hati_msg_hunt"), printed);
                int pack = Tiers.PackCount(0);
                Assert.Contains("Meute d'ombre : " + pack + " loups de " + Tiers.PackHealth(0).ToString("0") + " PV.", printed);
                Assert.Equal(pack, ShadowWolf.All.Count(w => w.Master == hc));

                Me.m_onDamaged += seen;
                // Up to 60 half-second waits, 30 seconds in all, until the first bite lands.
                for (int i = 0; i < 60 && bites == 0; i++) Boot.Play("wait 0.5");
                Assert.True(bites > 0);

                var at = hc.transform.position;
                // The huge hit kills him outright, and the half second lets death, messages and
                // drops resolve.
                printed = Boot.Play("hit Hati 99999", "wait 0.5");
                Assert.Empty(HatiController.All);
                Assert.Contains("[Center] " + Say("$hati_msg_killed"), printed);
                Assert.Contains("Hati vaincu par Joueur : jet", printed);
                Assert.Equal("Joueur", State.SkollMark);
                // The Sköll mark is the killer's name, with a day no earlier than today.
                Assert.True(State.SkollDay >= Clock.DayNumber);
                // Only loose drops (no parent) within 6 metres of where he stood count as his
                // spoils.
                var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => d.transform.parent == null && Vector3.Distance(d.transform.position, at) < 6f).ToList();
                Assert.Contains(drops, d => Utils.GetPrefabName(d.gameObject) == "TrophyHati");
                // The pelt drop is a single stack of 3 to 5.
                Assert.InRange(drops.Single(d => Utils.GetPrefabName(d.gameObject) == "HatiPelt").m_itemData.m_stack, 3, 5);
            }
            finally
            {
                // The handler is removed so it cannot count hits in later tests.
                Me.m_onDamaged -= seen;
                Cfg.SkollChanceBase.Value = chance;
                End(saved);
            }
        }

        // ---------------------------------------------------------------- the rules under it

        // Runs frames with the two players kept at these distances from the wolf, on either side of him.
        private static void Hold(Component wolf, Player bob, float me, float him, float seconds)
        {
            // Frames advance one FrameTime at a time until the seconds are spent, and positions
            // are reset each frame because the wolf moves.
            for (float t = 0f; t < seconds; t += Example.Host.FrameTime)
            {
                Vector3 w = wolf.transform.position;
                // The player is placed on the +x side and Bob on the −x side.
                Place(Me, w + Vector3.right * me);
                Place(bob, w + Vector3.left * him);
                Engine.Frame(Example.Host.FrameTime);
            }
        }

        private static void Place(Player p, Vector3 at)
        {
            // The player is snapped to the terrain height so he never floats or sinks.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            p.transform.position = at;
        }

        [Fact]
        public void SkollGoesForHisMarkOverANearerPlayerThenForTheNearer()
        {
            string saved = Begin();
            try
            {
                // Sköll by day: the admin's order marks the player who gave it.
                Boot.Play("hati_skoll 0");
                var skoll = HatiController.All.Single();
                var ai = skoll.GetComponent<MonsterAI>();
                var bob = Join("Bob", skoll.transform.position);
                // Bob is at 14 metres and the player at 20, so Bob is nearer yet the marked player
                // must still be the target.
                Hold(skoll, bob, 20f, 14f, 0.1f);
                Boot.Play("hati_hunt");
                Hold(skoll, bob, 20f, 14f, 1f);
                Assert.Same(Me, ai.m_targetCreature);

                // Unmarked, the player well nearer wins when he picks again (every 4 to 7 s).
                skoll.Zdo.Set(K.Mark, "");
                // 7.5 seconds covers the longest re-pick interval, and 10 metres against 40 makes
                // Bob clearly nearer.
                Hold(skoll, bob, 40f, 10f, 7.5f);
                Assert.Same(bob, ai.m_targetCreature);
            }
            finally { End(saved); }
        }

        [Fact]
        public void StandingUnderHatiBringsTheStompRingThenItsBlow()
        {
            string saved = Begin();
            var taken = new List<float>();
            // Only scripted hits (SkipScaling on) from a character with a Hati controller are
            // recorded, which isolates the stomp's blow.
            System.Action<float, Character> seen = (d, a) => { if (a && a.GetComponent<HatiController>() && CombatPatches.SkipScaling) taken.Add(d); };
            try
            {
                Boot.Play("tod 0.9", "hati_unlock", "hati_spawn 0", "hati_hunt");
                var hati = HatiController.All.Single();
                Me.m_onDamaged += seen;
                TellRing ring = null;
                // Up to 100 tries of 0.1 seconds standing on the wolf, until a tell ring appears.
                for (int i = 0; i < 100 && !ring; i++)
                {
                    Me.transform.position = hati.transform.position;
                    Example.Host.Frames(0.1f);
                    ring = Object.FindObjectsByType<TellRing>(FindObjectsSortMode.None).FirstOrDefault();
                }
                Assert.NotNull(ring);
                // The ring scales with the wolf: lossy scale over 4.5, floored at 0.3. For
                // example, a scale of 9 gives a factor of 2 and a radius of 12.
                float sf = Mathf.Max(0.3f, hati.transform.lossyScale.x / 4.5f);
                Assert.Equal(6f * sf, ring.Radius, 3);
                Assert.Equal(new Color(1f, 0.3f, 0.2f), ring.Tint);
                Assert.Equal(hati.transform.position.x, ring.transform.position.x, 3);

                // Waiting the stomp's wind-up plus a tenth of a second lets the blow land.
                Example.Host.Frames(HatiCombat.StompWind + 0.1f);
                // The blow is 0.8 × the multiplier × BaseBite; for example, 1.5 × 20 gives 24.
                float blow = 0.8f * hati.DamageMult * HatiController.BaseBite;
                Assert.Contains(taken, d => Mathf.Abs(d - blow) < 0.01f);
            }
            finally
            {
                Me.m_onDamaged -= seen;
                End(saved);
            }
        }

        [Fact]
        public void FireRingBurnsOnlyInItsBand()
        {
            string saved = Begin();
            try
            {
                Boot.Play("hati_skoll 0");
                var skoll = HatiController.All.Single().GetComponent<Character>();
                Vector3 c = Me.transform.position;
                var bob = Join("Bob", c + new Vector3(6f, 0f, 0f));
                // Bob, at 6 metres, stands inside the 5 to 6.6 band, while the player at the
                // centre does not.
                HatiFields.Spawn(skoll, HatiFields.Ring, c, 5f, 6.6f, 2f, 4f);
                Assert.NotNull(GameObject.Find("Hati_FireRing"));
                Boot.Play("wait 1.2");

                // Inside the band, a tick at 0.35 s then one each half second; none in the middle.
                Assert.Equal(bob.GetMaxHealth() - 2 * 4f, bob.GetHealth(), 2);
                Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
            }
            finally
            {
                // The field is cleared so it cannot burn players in later tests.
                HatiFields.Clear();
                End(saved);
            }
        }

        [Fact]
        public void EachPlayerFallingNearHimHealsHatiLessThanTheLast()
        {
            string saved = Begin();
            try
            {
                // The 300 damage leaves the wolf hurt, so the heals are not lost to full health.
                Boot.Play("tod 0.9", "hati_unlock", "hati_spawn 0", "hati_hunt", "hit Hati 300");
                var hati = HatiController.All.Single().GetComponent<Character>();
                var bob = Join("Bob", hati.transform.position + new Vector3(5f, 0f, 0f));
                var cid = Join("Cid", hati.transform.position + new Vector3(-5f, 0f, 0f));
                // The wait lets both joined players settle in before the first fall.
                Boot.Play("wait 0.6");
                float max = hati.GetMaxHealth();

                float before = hati.GetHealth();
                Fall(bob);
                float first = hati.GetHealth() - before;
                // The first heal is max × SoulHealPercent / 100; for example, 1000 × 5 percent
                // gives 50.
                Assert.Equal(max * Cfg.SoulHealPercent.Value / 100f, first, 2);

                before = hati.GetHealth();
                Fall(cid);
                // Each later heal is the previous one times SoulHealDecay; for example, 50 × 0.5
                // gives 25.
                Assert.Equal(first * Cfg.SoulHealDecay.Value, hati.GetHealth() - before, 2);
            }
            finally { End(saved); }
        }

        private static void Fall(Player p)
        {
            var hit = new HitData();
            // 10000 blunt kills the player outright, and the wait lets the heal reach the wolf.
            hit.m_damage.m_blunt = 10000f;
            p.ApplyDamage(hit, false, false);
            Boot.Play("wait 0.6");
        }

        [Fact]
        public void AtDawnAFightingHatiStaysForTheOvertimeThenFlees()
        {
            string saved = Begin();
            float over = Cfg.OvertimeSeconds.Value, chant = Cfg.MinHuntSeconds.Value;
            try
            {
                // Ten seconds of overtime and no minimum hunt keep the test short.
                Cfg.OvertimeSeconds.Value = 10f;
                Cfg.MinHuntSeconds.Value = 0f;
                // The watcher posted at nightfall, made to hunt; the night goes by awake.
                Boot.Play("hati_unlock", "skiptime 620", "wait 1.1", "hati_hunt");
                var hati = HatiController.All.Single();
                Assert.Equal(Phase.Hunt, hati.CurrentPhase);
                int grudge = State.Grudge;
                // Dawn is time 0.25 on the day after his spawn day.
                double dawn = Clock.TimeAt(hati.Zdo.GetLong(K.SpawnDay, -1L) + 1L, 0.25f);
                while (Clock.Now < dawn - 100d) Boot.Play("skiptime 90", "wait 1.1");

                // The skip jumps to one second past dawn, and five seconds of frames fall inside
                // the ten-second overtime, so he is still there.
                string printed = Boot.Play("skiptime " + (dawn - Clock.Now + 1d).ToString(System.Globalization.CultureInfo.InvariantCulture), "wait 5");
                Assert.Contains("[Center] " + Say("$hati_msg_overtime"), printed);
                Assert.True(hati);

                // Six more seconds bring it to eleven past dawn, beyond the overtime, so he has
                // fled.
                printed = Boot.Play("wait 6");
                Assert.False(hati);
                Assert.Contains("[Center] " + Say("$hati_msg_dawn"), printed);
                Assert.Contains("Fled", printed);
                // Fleeing at dawn adds one to the grudge.
                Assert.Equal(grudge + 1, State.Grudge);
            }
            finally
            {
                Cfg.OvertimeSeconds.Value = over;
                Cfg.MinHuntSeconds.Value = chant;
                End(saved);
            }
        }
    }
}
