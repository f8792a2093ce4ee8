/*
 * Plays whole nights through console orders and checks the French log lines that Boot.Play
 * returns, along with the saved file that HatiState.Load reads back. It follows Veille, the
 * late-sleeper count, biome and boss tiers, the watcher's phases, and arrivals in random mode.
 * Begin snapshots the world state as JSON. End, always called in a finally, lets any open night be
 * judged, clears the wolves and restores that snapshot. Each config value a test changes is copied
 * into a local first and written back in the same finally, so a failed assert leaves nothing
 * behind for the next test.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    /// <summary>
    /// The night cycle (Veille judged at dawn, beds, biome and tier), the watcher and the random
    /// arrival, played as the start plays them. Each test puts back the world state, the config
    /// and the global keys it changed.
    /// </summary>
    public class NightTests
    {
        private static HatiState State => Boot.State;
        private static string Say(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// Distance on the ground plane: y is dropped so a height gap between wolf and player does
        /// not count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        // A night awake from dusk to dawn: time goes on in steps shorter than the tenth of a day
        // that the mod takes for a sleep.
        private static readonly string[] AwakeNight = Enumerable.Repeat(new[] { "skiptime 100", "wait 1.1" }, 6).SelectMany(x => x).ToArray();


        // A morning with no wolf and no recent death; returns the world state to put back.
        private static string Begin()
        {
            Boot.Fresh();
            Boot.ClearWolves();
            // JsonUtility writes the state's serialised fields into a string, so later changes to
            // State cannot alter the snapshot.
            return JsonUtility.ToJson(State);
        }

        // Back to a morning (a night left open is judged first), then the world state as it was.
        private static void End(string saved)
        {
            Boot.Fresh();
            // Running 1.1 s of frames after Fresh lets an open night reach its dawn judgement
            // before the wolves are cleared and the saved state is written back.
            Host.Frames(1.1f);
            Boot.ClearWolves();
            Boot.RestoreState(saved);
        }

        // ---------------------------------------------------------------- the night cycle

        [Fact]
        public void NightAwakeRaisesVeilleAtDawnInTheStateFileAndSleepResetsIt()
        {
            string saved = Begin();
            try
            {
                // The night is numbered by the day it begins on, read before time is moved on.
                long night = Clock.DayNumber;
                // Veille is forced to 0 so the dawn line below must show exactly one step up.
                Boot.Play("hati_veille 0", "skiptime 560", "wait 1.1");
                var printed = Boot.Play(AwakeNight);
                // No sleep, no attack and full coverage take Veille from 0 to 1.
                Assert.Contains($"Aube de la nuit {night} : dormie=False, attaque=False, couverture=100 % -> Veille 1", printed);
                var file = HatiState.Load();
                Assert.Equal(1, file.Veille);
                // The file on disk, not only memory, holds the new Veille and the night it judged.
                Assert.Equal(night, file.LastJudgedNight);

                // To bed late in the next night: a short skip to morning, told by the game's own call.
                printed = Boot.Play(new[] { "skiptime 600", "wait 1.1" }.Concat(AwakeNight.Take(10)).Concat(new[] { "sleep", "wait 1.1" }).ToArray());
                Assert.Contains($"Aube de la nuit {night + 1} : dormie=True", printed);
                // A slept night brings Veille back from 1 to 0.
                Assert.Equal(0, HatiState.Load().Veille);
            }
            finally { End(saved); }
        }

        [Fact]
        public void LastToBedIsCountedAndTwiceWarnedOfHisScent()
        {
            string saved = Begin();
            try
            {
                // Both sleep, the local player last: his count rises, Bjorn's stays at 0.
                var printed = Boot.Play("join Bjorn 5 0", "skiptime 560", "wait 1.1", "sleep Bjorn", "sleep", "wait 1.1");
                // The local player, logged as Joueur, gets a late count of 1.
                Assert.Contains("Dernier couché : Joueur (retard 1).", printed);
                // The player already in bed is never counted.
                Assert.Equal(0, State.GetInsomnia("Bjorn"));
                // One late night is not enough for the scent warning.
                Assert.DoesNotContain(Say("$hati_msg_scent"), printed);

                // Bjorn lies in bed, the local player stays up all night: he is the late one again.
                printed = Boot.Play(new[] { "skiptime 600", "wait 1.1", "sleep Bjorn" }.Concat(AwakeNight).ToArray());
                // Staying up the whole night counts as late again, making 2, while the player in
                // bed stays at 0.
                Assert.Equal(2, HatiState.Load().GetInsomnia("Joueur"));
                Assert.Equal(0, HatiState.Load().GetInsomnia("Bjorn"));
                // At this second count the scent warning shows as a centre message.
                Assert.Contains("[Center] " + Say("$hati_msg_scent"), printed);
            }
            finally { End(saved); }
        }

        [Fact]
        public void BiomesReachedAreSavedAndBossesSetTheTier()
        {
            string saved = Begin();
            // The config flag is saved before the test sets it, so the finally can restore it.
            bool raises = Cfg.BiomeRaisesTier.Value;
            try
            {
                // Biome tier reset to 0, then a move 2500 along x and 10.5 s of frames so the
                // biome reached is seen and saved as tier 2.
                Boot.Play("hati_biome 0", "goto 2500 0", "wait 10.5");
                Assert.Equal(2, HatiState.Load().MaxBiomeTier);
                // With no boss beaten, a biome tier of 2 alone gives tier 0 here.
                Assert.Equal(0, Tiers.Current(2));

                var printed = Boot.Play("goto 0 0", "setkey defeated_eikthyr", "skiptime 560", "wait 1.1");
                // Eikthyr's global key sets T1 at the next judgement.
                Assert.Contains("palier T1", printed);

                // A biome ahead of the bosses raises the tier by one at most, when the config says so.
                Cfg.BiomeRaisesTier.Value = true;
                // With boss tier 1 and the flag on, biome 2 adds nothing and biome 3 lifts the
                // tier to 2. Biome 7 still gives 2, because the raise is one step at most.
                Assert.Equal(1, Tiers.Current(2));
                Assert.Equal(2, Tiers.Current(3));
                Assert.Equal(2, Tiers.Current(7));
            }
            finally
            {
                Cfg.BiomeRaisesTier.Value = raises;
                // The key lives in the ZoneSystem's global keys, so it is removed directly as well
                // as restoring the state.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                End(saved);
            }
        }

        // ---------------------------------------------------------------- the watcher

        [Fact]
        public void WatcherIsPostedNearThePlayerAtNightAndHuntsWhenProvoked()
        {
            string saved = Begin();
            float chance = Cfg.AttackBase.Value, max = Cfg.AttackMax.Value;
            try
            {
                // Base and maximum chance at 100 make the roll on provocation certain.
                Cfg.AttackBase.Value = Cfg.AttackMax.Value = 100f;
                // At 0.76 with Veille 3, no wolf is posted yet and the omen level is still 0.
                Boot.Play("hati_veille 3", "tod 0.76", "wait 1.1");
                Assert.Empty(HatiController.All);
                Assert.Equal(0, BloodMoon.OmenLevel());

                // By 0.81 the watcher is posted.
                var printed = Boot.Play("tod 0.81", "wait 1.1");
                var hati = HatiController.All.Single();
                var me = Player.m_localPlayer.transform.position;
                Assert.Equal(Phase.Watch, hati.CurrentPhase);
                // His ground distance must fall between PostDistance(3) minus 1 m and 8 % over it
                // plus 1 m.
                Assert.InRange(Flat(hati.transform.position, me), HatiRuntime.PostDistance(3) - 1f, HatiRuntime.PostDistance(3) * 1.08f + 1f);
                Assert.Contains("[Center] " + Say("$hati_risk_2"), printed);
                // Posting also raises the omen to level 2 and shows the risk-2 message.
                Assert.Equal(2, BloodMoon.OmenLevel());

                // Into his radius: he is provoked, and with a sure chance he hunts.
                var at = Vector3.MoveTowards(hati.transform.position, me, 6f);
                // Invariant formatting keeps a dot as the decimal mark whatever the machine's
                // culture, so the console can read the coordinates.
                printed = Boot.Play(System.FormattableString.Invariant($"goto {at.x} {at.z}"), "wait 1.5");
                Assert.Contains("Veilleur provoqué : jet", printed);
                Assert.Equal(Phase.Hunt, hati.CurrentPhase);
                Assert.Contains("[Center] " + Say("$hati_msg_hunt"), printed);
            }
            finally
            {
                Cfg.AttackBase.Value = chance;
                Cfg.AttackMax.Value = max;
                End(saved);
            }
        }

        [Fact]
        public void WatcherThatRetreatsComesBackToHisPostBolder()
        {
            string saved = Begin();
            // All five values are saved before they change and are written back in the finally.
            float b = Cfg.AttackBase.Value, n = Cfg.AttackPerNight.Value, f = Cfg.AttackPerFlee.Value, lo = Cfg.AwayMin.Value, hi = Cfg.AwayMax.Value;
            try
            {
                // Base and per-night chances at 0, with 100 per flee: the first provocation rolls
                // 0 % and he flees, so the next rolls 100 %.
                Cfg.AttackBase.Value = 0f;
                Cfg.AttackPerNight.Value = 0f;
                Cfg.AttackPerFlee.Value = 100f;
                // Away time pinned to 1 on both bounds, so his return is predictable.
                Cfg.AwayMin.Value = Cfg.AwayMax.Value = 1f;
                Boot.Play("hati_veille 3", "tod 0.81", "wait 1.1");
                var hati = HatiController.All.Single();

                // hati_provoke triggers the roll directly, and the log reports 0 % and a retreat.
                Assert.Contains("pour 0 % -> il se dérobe", Boot.Play("hati_provoke", "wait 0.5"));
                Assert.Equal(Phase.Away, hati.CurrentPhase);
                // Five seconds are well past the away time of 1, so he is back on watch.
                Boot.Play("wait 5");
                Assert.Equal(Phase.Watch, hati.CurrentPhase);
                // He returns to a post at least 4 m outside his aggro radius and no more than 120
                // m away.
                Assert.InRange(Flat(hati.transform.position, Player.m_localPlayer.transform.position), HatiRuntime.AggroRadius(3) + 4f, 120f);

                // Each retreat of the night makes the next provocation likelier.
                Assert.Contains("pour 100 % -> il attaque", Boot.Play("hati_provoke", "wait 0.5"));
                Assert.Equal(Phase.Hunt, hati.CurrentPhase);
            }
            finally
            {
                Cfg.AttackBase.Value = b; Cfg.AttackPerNight.Value = n; Cfg.AttackPerFlee.Value = f;
                Cfg.AwayMin.Value = lo; Cfg.AwayMax.Value = hi;
                End(saved);
            }
        }

        [Fact]
        public void WatcherRefusedForABossFightIsPostedOnceTheBossIsDead()
        {
            string saved = Begin();
            try
            {
                // Eikthyr is spawned before the watcher's hour, so at 0.81 the posting is refused
                // and logged.
                var printed = Boot.Play("hati_veille 3", "tod 0.74", "spawn Eikthyr", "tod 0.81", "wait 1.1");
                Assert.Contains("Refus : combat de boss en cours (Eikthyr).", printed);
                Assert.Empty(HatiController.All);

                // The 5000 hit kills the boss, and 45 s gives the mod time to post the watcher
                // once the fight is over.
                Boot.Play("hit Eikthyr 5000", "wait 45");
                Assert.Equal(Phase.Watch, HatiController.All.Single().CurrentPhase);
            }
            finally
            {
                // The boss's death can leave its global key, which would raise the tier for later
                // tests.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                End(saved);
            }
        }

        // ---------------------------------------------------------------- random mode

        // Random mode, 100 % of chance per night of Veille, the arrival at 20 % of the night and no
        // fake apparition drawn; the config is put back after.
        private static void RandomNight(System.Action play)
        {
            // Each value is copied before it changes, and the finally writes them all back even
            // when play throws.
            var mode = Cfg.Mode.Value;
            float s = Cfg.ChanceStep.Value, cap = Cfg.ChanceCap.Value, w0 = Cfg.WindowStart.Value, w1 = Cfg.WindowEnd.Value, omen = Cfg.OmenChance.Value;
            try
            {
                Cfg.Mode.Value = SpawnMode.Random;
                // A step and cap of 100 turn one night of Veille into a 100 % chance.
                Cfg.ChanceStep.Value = 100f;
                Cfg.ChanceCap.Value = 100f;
                // Equal window start and end fix the arrival at 20 % of the night with no draw.
                Cfg.WindowStart.Value = Cfg.WindowEnd.Value = 0.2f;
                // An omen chance of 0 means no drawn fake can take the place of a real arrival.
                Cfg.OmenChance.Value = 0f;
                play();
            }
            finally
            {
                Cfg.Mode.Value = mode;
                Cfg.ChanceStep.Value = s; Cfg.ChanceCap.Value = cap;
                Cfg.WindowStart.Value = w0; Cfg.WindowEnd.Value = w1; Cfg.OmenChance.Value = omen;
            }
        }

        [Fact]
        public void RandomModeSendsHatiAtNightAndResetsVeille()
        {
            string saved = Begin();
            try
            {
                RandomNight(() =>
                {
                    // The boss key gives T1, and Veille 1 gives 100 %. The draw is made and logged
                    // at 0.76, but no wolf appears yet.
                    var printed = Boot.Play("setkey defeated_eikthyr", "hati_veille 1", "tod 0.76", "wait 1.1");
                    Assert.Contains("palier T1, chance 100 %", printed);
                    Assert.Contains("-> attaque à 20 % de la nuit", printed);
                    Assert.Contains("[Center] " + Say("$hati_risk_3"), printed);
                    Assert.Empty(HatiController.All);

                    // By 0.86 the arrival time at 20 % of the night has passed.
                    printed = Boot.Play("tod 0.86", "wait 1.1");
                    Assert.Contains("Attaque envoyée à Joueur", printed);
                    var hati = HatiController.All.Single();
                    Assert.False(hati.Fake);
                    Assert.Equal(1, hati.Tier);
                    Assert.Equal(Phase.Stalk, hati.CurrentPhase);
                    // A real attack brings the saved Veille back to 0.
                    Assert.Equal(0, HatiState.Load().Veille);
                });
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                End(saved);
            }
        }

        [Fact]
        public void RandomAttackRefusedOnThePlayerInABossFightGoesToAnotherThatNight()
        {
            string saved = Begin();
            try
            {
                RandomNight(() =>
                {
                    // The local player is in a boss fight when the arrival comes, so it is refused
                    // on him.
                    var printed = Boot.Play("setkey defeated_eikthyr", "hati_veille 1", "tod 0.74", "spawn Eikthyr", "tod 0.76", "wait 1.1", "tod 0.86", "wait 1.1");
                    Assert.Contains("Refus : combat de boss en cours (Eikthyr).", printed);
                    Assert.Empty(HatiController.All);

                    // A second player joining 200 m away is given that night's attack within 3 s.
                    printed = Boot.Play("join Bob 200 0", "wait 3");
                    Assert.Contains("Hati T1 à", printed);
                    Assert.Contains("Attaque envoyée à Bob", printed);
                    Assert.False(HatiController.All.Single().Fake);
                });
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                End(saved);
            }
        }

        [Fact]
        public void RandomModeBelowTheAttackTierOnlyWatchesAndWithoutVeilleStaysAway()
        {
            string saved = Begin();
            try
            {
                RandomNight(() =>
                {
                    // Without the boss key the tier is below the attack tier, so only a fake comes
                    // and Veille stays at 1.
                    var printed = Boot.Play("hati_veille 1", "tod 0.76", "wait 1.1", "tod 0.86", "wait 1.1");
                    Assert.Contains("(observation seule)", printed);
                    Assert.Contains("Fausse apparition envoyée à Joueur", printed);
                    Assert.True(HatiController.All.Single().Fake);
                    Assert.Equal(1, State.Veille);
                });
                // End then Begin gives the second half a fresh morning and a new snapshot, which
                // the finally restores.
                End(saved);
                saved = Begin();
                RandomNight(() =>
                {
                    // Veille 0 gives a 0 % chance, so the draw yields nothing: no message and no
                    // wolf.
                    var printed = Boot.Play("hati_veille 0", "tod 0.76", "wait 1.1", "tod 0.86", "wait 1.1");
                    Assert.Contains("chance 0 %, tirage", printed);
                    Assert.Contains("-> rien", printed);
                    Assert.DoesNotContain("[Center]", printed);
                    Assert.Empty(HatiController.All);
                });
            }
            finally { End(saved); }
        }
    }
}
