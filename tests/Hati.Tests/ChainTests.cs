using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    /// <summary>
    /// The Sköll → Mánagarmr chain: Sköll's roll at Hati's death, the red sun and
    /// his arrival by day, Mánagarmr's omens (howls by day, pale day) and arrival at dusk, his stances.
    /// Each test puts back the world state, the omens and the config it changed.
    /// </summary>
    public class ChainTests
    {
        private static HatiState State => Boot.State;
        private static Player Me => Player.m_localPlayer;
        private static string Env => EnvMan.instance.GetCurrentEnvironment().m_name;

        // The skiptime line that brings the clock to that fraction of that day.
        private static string To(long day, double frac) =>
            System.FormattableString.Invariant($"skiptime {(day + frac) * EnvMan.instance.m_dayLengthSec - ZNet.instance.GetTimeSeconds():0.#}");

        // The far howls playing now (Sköll's fading leaves one too).
        private static System.Collections.Generic.List<AudioSource> Howls() =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Where(a => a.transform.parent && a.transform.parent.name == "Hati_DistantHowl" && a.isPlaying).ToList();

        private static Character Alive(string prefab) =>
            Character.GetAllCharacters().FirstOrDefault(c => c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab);


        // A morning with no wolf, no chain under way; returns the world state to put back.
        private static string Begin()
        {
            Boot.Fresh();
            Boot.ClearWolves();
            var saved = JsonUtility.ToJson(State);
            Boot.Play("hati_chain 0", "hati_unlock");
            return saved;
        }

        // The omens cleared, back to a morning, then the world state as it was.
        private static void End(string saved)
        {
            Boot.Play("hati_chain 0");
            Boot.Fresh();
            Host.Frames(1.1f);
            Boot.ClearWolves();
            Boot.RestoreState(saved);
        }

        [Fact]
        public void HatisDeathBringsSkollUnderTheRedSunThenManagarmrAfterHisOmensAtDusk()
        {
            string saved = Begin();
            float first = Cfg.SkollChanceBase.Value;
            try
            {
                Cfg.SkollChanceBase.Value = 100f;
                long day = Clock.DayNumber;
                var printed = Boot.Play("hati_spawn", "wait 1", "hit Hati 100000", "wait 2");
                Assert.Contains($"Sköll viendra le jour {day}.", printed);
                Assert.Equal(day, HatiRuntime.KnownRedSunDay);
                Assert.Equal("Hati_RedSun", Env);

                // At noon he comes for the one who killed his brother; killed, he wakes Mánagarmr.
                printed = Boot.Play(To(day, 0.51), "wait 1.1");
                Assert.Contains("Sköll envoyé à Joueur (celui qu'il cherche).", printed);
                Assert.NotNull(Alive("Hati_Skoll"));
                Assert.False(Clock.IsNight);
                Boot.Play("hit Hati_Skoll 100000", "wait 1.1");
                long mana = day + Cfg.ManagarmrDelayDays.Value;
                Assert.Equal(mana, State.ManaDay);
                Assert.Equal("Joueur", State.ManaMark);

                // Two days before: wolves howl by day. The day before: the pale day.
                var heard = Howls();
                printed = Boot.Play(To(mana - 2, 0.42), "wait 3");
                Assert.Contains("Présage de Mánagarmr (1/3) : mana_j1.", printed);
                Assert.Contains(Howls(), a => !heard.Contains(a));
                Boot.Play(To(mana - 1, 0.42), "wait 2");
                Assert.Equal(mana - 1, HatiRuntime.KnownPaleDay);
                Assert.Equal("Hati_PaleDay", Env);

                // His day: the last omen before dusk, and he comes at dusk only.
                printed = Boot.Play(To(mana, 0.68), "wait 1.1");
                Assert.Contains("Présage de Mánagarmr (3/3) : mana_j3.", printed);
                Assert.Null(Alive("Hati_Managarmr"));
                Me.SetHealth(Me.GetMaxHealth());
                printed = Boot.Play(To(mana, 0.705), "wait 16");
                Assert.Contains("Mánagarmr envoyé à Joueur (celui qu'il cherche).", printed);
                Assert.NotNull(Alive("Hati_Managarmr"));
                Assert.Contains("la chaîne repart de Hati", Boot.Play("hit Hati_Managarmr 100000", "wait 1.1"));
                Assert.Equal(-1, State.ManaDay);
            }
            finally
            {
                Cfg.SkollChanceBase.Value = first;
                End(saved);
            }
        }

        [Fact]
        public void HatiKilledWithoutSkollRaisesThePityAndAfterNoonSkollComesTomorrow()
        {
            string saved = Begin();
            float first = Cfg.SkollChanceBase.Value, step = Cfg.SkollChanceStep.Value;
            try
            {
                Cfg.SkollChanceBase.Value = 0f;
                Cfg.SkollChanceStep.Value = 0f;
                long day = Clock.DayNumber;
                Assert.Contains("pas de Sköll", Boot.Play("hati_spawn", "wait 1", "hit Hati 100000", "wait 1.1"));
                Assert.Equal(-1, State.SkollDay);
                Assert.Equal(1, State.SkollPity);

                Cfg.SkollChanceBase.Value = 100f;
                Boot.Play(To(day, 0.55), "wait 1.1", "hati_unlock", "hati_spawn", "wait 1", "hit Hati 100000", "wait 1.1");
                Assert.Equal(day + 1, State.SkollDay);
                Assert.Equal("Joueur", State.SkollMark);
                Assert.Null(Alive("Hati_Skoll"));
                Assert.Equal(-1, HatiRuntime.KnownRedSunDay);
            }
            finally
            {
                Cfg.SkollChanceBase.Value = first;
                Cfg.SkollChanceStep.Value = step;
                End(saved);
            }
        }

        [Fact]
        public void SkollComesOnlyBetweenHisHourAndEveningElseTheNextDay()
        {
            string saved = Begin();
            try
            {
                long day = Clock.DayNumber;
                Boot.Play("hati_chain 1", To(day, 0.45), "wait 1.1");
                Assert.Equal(day, HatiRuntime.KnownRedSunDay);
                Assert.Null(Alive("Hati_Skoll"));

                // The evening came with nobody met: the red sun goes, he is put off to tomorrow.
                Assert.Contains("Sköll n'a trouvé personne : il reviendra demain.", Boot.Play(To(day, 0.73), "wait 1.1"));
                Assert.Null(Alive("Hati_Skoll"));
                Assert.Equal(day + 1, State.SkollDay);
                Assert.Equal(-1, HatiRuntime.KnownRedSunDay);
            }
            finally { End(saved); }
        }

        // Waits in one-second steps, the player kept alive (a fallen player would heal the wolf).
        private static string Wait(int seconds)
        {
            var printed = "";
            for (int i = 0; i < seconds; i++) { printed += Boot.Play("wait 1"); Me.SetHealth(Me.GetMaxHealth()); }
            return printed;
        }

        private static string HitTo(Character wolf, float fraction) =>
            Boot.Play(System.FormattableString.Invariant($"hit Hati_Managarmr {wolf.GetHealth() - fraction * wolf.GetMaxHealth():0.#}"));

        [Fact]
        public void ManagarmrSwitchesStanceBelowEachThresholdAndOnCommand()
        {
            string saved = Begin();
            try
            {
                Boot.Play("hati_mana", "wait 0.5", "hati_hunt", "wait 0.5");
                var mana = HatiController.All.Single(h => h.Mana);
                var body = mana.GetComponent<Character>();
                Assert.Equal(Phase.Hunt, mana.CurrentPhase);
                Assert.False(mana.FireStance);
                Assert.Contains("(Weak)", Boot.Play("hit Hati_Managarmr 10 fire"));

                // Below 0.75: fire, which he now resists.
                Assert.Contains("Mánagarmr passe en posture de feu", HitTo(body, 0.7f) + Wait(3));
                Assert.True(mana.FireStance);
                Assert.Contains("(Resistant)", Boot.Play("hit Hati_Managarmr 10 fire"));

                // Below 0.5: frost again, once the howl is over.
                Assert.Contains("Mánagarmr passe en posture de glace", HitTo(body, 0.45f) + Wait(8));
                Assert.False(mana.FireStance);

                Boot.Play("hati_stance", "wait 0.5");
                Assert.True(mana.FireStance);
            }
            finally { End(saved); }
        }
    }
}
