/*
 * Checks the mod's skies. Its six environments must be added to EnvMan once. Environment, fog,
 * light colour and sky sprites are checked during Hati's night hunt, his eclipse, the Skoll day
 * hunt and the omen days. Hunt music, sun shafts and procedural bone animation are checked too.
 * Hunting calls a wolf by admin order at a given time of day and starts the hunt. End sends him
 * away, clears the omen and the wolves, and refreshes, so every test runs it in a finally. Shown
 * looks up sprites under the runtime object by path and treats a hidden or near-transparent one as
 * absent.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    public class SkyTests
    {
        private static readonly string[] Skies =
            { "Hati_BloodMoon", "Hati_Eclipse", "Hati_SkollHeat", "Hati_SolarEclipse", "Hati_RedSun", "Hati_PaleDay" };

        private static string Sky => EnvMan.instance.GetCurrentEnvironment().m_name;

        private static void Near(Color want, Color got)
        {
            // Every channel, alpha included, must be within 0.005. A colour built with three
            // values has alpha 1, so those calls also require full opacity.
            Assert.True(Mathf.Abs(want.r - got.r) < 0.005f && Mathf.Abs(want.g - got.g) < 0.005f
                && Mathf.Abs(want.b - got.b) < 0.005f && Mathf.Abs(want.a - got.a) < 0.005f, $"wanted {want}, saw {got}");
        }

        // A sprite of the mod's sky drawn now (its object shown and not faded out), else null.
        private static SpriteRenderer Shown(string path)
        {
            var t = HatiRuntime.Instance.transform.Find(path);
            var r = t ? t.GetComponent<SpriteRenderer>() : null;
            // A missing path leaves t null and yields null before any renderer is touched.
            return r && t.gameObject.activeInHierarchy && r.color.a > 0.01f ? r : null;
        }

        // A wolf called by the admin order ("hati_spawn", "hati_skoll") at that hour, hunting, its sky up.
        // By night, early, before the watcher's hour, so that no watcher is posted first; the server
        // has begun the night before the order, whatever the phase of its one-second tick.
        private static HatiController Hunting(string order, string tod)
        {
            Boot.Fresh();
            Boot.ClearWolves(unlock: true);
            // The 1.1 s wait lets the night begin before the order. The 3.5 s wait after the hunt
            // lets the sky settle before it is read.
            Boot.Play("tod " + tod, "wait 1.1", order, "wait 1", "hati_hunt", "wait 3.5");
            // Fakes are excluded, and Single fails if more than one real wolf is left.
            return HatiController.All.Single(h => h && !h.Fake);
        }

        private static void End()
        {
            // hati_omen with no level resets the omen, as the omen test does before setting level
            // 3.
            Boot.Play("hati_leave", "hati_omen", "wait 3.5");
            Boot.ClearWolves(unlock: true);
            Boot.Fresh();
        }

        [Fact]
        public void TheSixSkiesJoinTheGameEnvironmentsOnce()
        {
            Boot.Up();
            var env = EnvMan.instance;
            foreach (var name in Skies) Assert.Single(env.m_environments, e => e.m_name == name);
            int count = env.m_environments.Count;
            // A second wake of EnvMan finds them there and adds nothing.
            HatiSky.CreateEnvironments(env);
            Assert.Equal(count, env.m_environments.Count);
        }

        [Fact]
        public void HatisHuntAtNightForcesTheBloodMoonAndShowsItsRedDisc()
        {
            try
            {
                Hunting("hati_spawn", "0.77");
                Assert.Equal("Hati_BloodMoon", Sky);
                Near(new Color(0.28f, 0.04f, 0.04f), RenderSettings.fogColor);
                Near(new Color(0.95f, 0.28f, 0.18f), HatiSky.DirLight().color);
                var disc = Shown("Hati_BloodMoon/Disc");
                Assert.NotNull(disc);
                // The disc is fully opaque while he hunts.
                Assert.Equal(1f, disc.color.a);
                Assert.True(disc.color.r > 0.75f && disc.color.g < 0.2f && disc.color.b < 0.15f, disc.color.ToString());
                // No corona outside an eclipse.
                Assert.Null(Shown("Hati_BloodMoon/Corona"));

                // He leaves: the game's sky comes back; the watcher came tonight, so until dawn the disc
                // keeps the first omen's pale tint, not the blood.
                Boot.Play("hati_leave", "wait 3.5");
                // Once he leaves, the game's own environment returns.
                Assert.Equal("Clear", Sky);
                disc = Shown("Hati_BloodMoon/Disc");
                Assert.True(disc.color.g > 0.5f && disc.color.b > 0.45f, disc.color.ToString());
            }
            finally { End(); }
        }

        [Fact]
        public void EclipseHowlDarkensTheSkyBlackensTheMoonAndClosesTheDome()
        {
            try
            {
                Hunting("hati_spawn", "0.77");
                var dome = HatiRuntime.Instance.transform.Find("Hati_EclipseDome");
                // Before the howl, the dome is absent or inactive.
                Assert.False(dome && dome.gameObject.activeSelf);
                Boot.Play("hati_eclipse", "wait 4");
                Assert.Equal("Hati_Eclipse", Sky);
                // The light falls to 0.25 intensity, compared to three decimals.
                Assert.Equal(0.25f, HatiSky.DirLight().intensity, 3);
                Near(new Color(0.02f, 0f, 0f, 1f), Shown("Hati_BloodMoon/Disc").color);
                Assert.True(Shown("Hati_BloodMoon/Corona").color.a > 0.75f);
                // Looked up again, because the dome may exist only once the eclipse has begun.
                dome = HatiRuntime.Instance.transform.Find("Hati_EclipseDome");
                Assert.True(dome.gameObject.activeInHierarchy);
                Near(new Color(0.01f, 0f, 0f, 1f), dome.GetComponent<MeshRenderer>().sharedMaterial.color);
            }
            finally { End(); }
        }

        [Fact]
        public void SkollsHuntByDayTurnsTheSunRedAndHisEclipseSwallowsIt()
        {
            try
            {
                // tod 0.5 is midday, so this is the day hunt.
                Hunting("hati_skoll", "0.5");
                Assert.Equal("Hati_SkollHeat", Sky);
                Near(new Color(1f, 0.6f, 0.36f), HatiSky.DirLight().color);
                var sun = Shown("Hati_DaySun/Disc");
                Assert.NotNull(sun);
                Assert.True(sun.color.r > 0.95f && sun.color.g < 0.4f, sun.color.ToString());

                Boot.Play("hati_eclipse", "wait 4");
                Assert.Equal("Hati_SolarEclipse", Sky);
                Near(new Color(0.02f, 0f, 0f, 1f), Shown("Hati_DaySun/Disc").color);
                Assert.True(Shown("Hati_DaySun/Corona").color.a > 0.75f);
                var dome = HatiRuntime.Instance.transform.Find("Hati_EclipseDome");
                // The day dome has its own brown-black tint, different from the night one.
                Near(new Color(0.04f, 0.015f, 0.01f, 1f), dome.GetComponent<MeshRenderer>().sharedMaterial.color);
            }
            finally { End(); }
        }

        [Fact]
        public void OmensMarkTheDayWithARedSunThenAPaleSunAndMoonButNotTheNight()
        {
            Boot.Fresh();
            try
            {
                // Omen 1 by day turns the sun red and shows no day moon.
                Boot.Play("tod 0.5", "hati_omen 1", "wait 3.5");
                Assert.Equal("Hati_RedSun", Sky);
                Assert.True(Shown("Hati_DaySun/Disc").color.g < 0.3f);
                Assert.Null(Shown("Hati_DayMoon/Disc"));

                // After a reset, omen 3 gives the pale day: a whitened sun and a day moon at 0.7
                // alpha.
                Boot.Play("hati_omen", "hati_omen 3", "wait 4.5");
                Assert.Equal("Hati_PaleDay", Sky);
                Near(new Color(0.40f, 0.42f, 0.47f), RenderSettings.ambientLight);
                var sun = Shown("Hati_DaySun/Disc");
                Assert.True(sun.color.g > 0.9f && sun.color.b > 0.9f, sun.color.ToString());
                Near(new Color(0.88f, 0.9f, 0.96f, 0.7f), Shown("Hati_DayMoon/Disc").color);

                // The marked day holds by daylight only: at night the game's sky is back.
                Boot.Play("tod 0.9", "wait 4.5");
                Assert.Equal("Clear", Sky);
                Assert.Null(Shown("Hati_DaySun/Disc"));
                Assert.Null(Shown("Hati_DayMoon/Disc"));
            }
            finally { End(); }
        }

        [Fact]
        public void HuntMusicPlaysUnderTheHuntSkyAndTheNightTrackComesBack()
        {
            try
            {
                Boot.Fresh();
                // The night track must be playing first, so the return to it can be seen.
                Boot.Play("tod 0.9", "wait 0.2");
                Assert.Equal("night", MusicMan.instance.m_currentMusic);
                Hunting("hati_spawn", "0.77");
                // No track is configured: the game's combat track is the hunt's.
                Assert.Equal("combat", MusicMan.instance.m_currentMusic);
                Boot.Play("hati_leave", "wait 1");
                Assert.Equal("night", MusicMan.instance.m_currentMusic);
            }
            finally { End(); }
        }

        [Fact]
        public void SunShaftsGoBlackUnderTheHuntSkyUnlessShownWithHatiFx()
        {
            Boot.Up();
            // The shafts component on the main camera is read before and after each toggle.
            var shafts = Camera.main.GetComponent<SunShafts>();
            try
            {
                Hunting("hati_spawn", "0.77");
                Near(Color.black, shafts.sunColor);
                // Shown: the next SetEnv gives them the moon's colour and the patch leaves it.
                Boot.Play("hati_fx rayons", "wait 0.2");
                Near(HatiSky.DirLight().color, shafts.sunColor);
                Assert.NotEqual(Color.black, shafts.sunColor);
                // A second hati_fx rayons toggles the shafts back to black.
                Boot.Play("hati_fx rayons", "wait 0.2");
                Near(Color.black, shafts.sunColor);
            }
            finally
            {
                // Setting the flag in the finally restores the default whatever state the toggles
                // ended in.
                FxDebug.ShaftsOff = true;
                End();
            }
        }

        [Fact]
        public void ProceduralAnimationsDriveAHuntingHatisBonesFromTheRestPoseEachFrame()
        {
            Boot.Up();
            bool old = Cfg.ProceduralAnim.Value;
            try
            {
                Cfg.ProceduralAnim.Value = true;
                var hati = Hunting("hati_spawn", "0.77");
                var bones = hati.GetComponentInChildren<Animator>(true).GetComponentsInChildren<Transform>(true);
                var rest = HatiSpawner.HatiPrefab.GetComponentInChildren<Animator>(true).GetComponentsInChildren<Transform>(true);
                // The angle in degrees between a bone's local rotation and the same-named bone on
                // the prefab, which holds the rest pose.
                float Off(string name) => Quaternion.Angle(bones.First(t => t.name == name).localRotation, rest.First(t => t.name == name).localRotation);
                string[] legs = { "L UpperArm", "L Forearm", "R UpperArm", "R Forearm", "L Thigh", "L Calf", "R Thigh", "R Calf" };

                // Running at the player, his legs swing well off their rest pose, and keep moving.
                float[] before = legs.Select(Off).ToArray();
                // At least one leg bone must be more than 20° away from rest.
                Assert.True(before.Max() > 20f, string.Join(", ", before));
                Boot.Play("wait 0.3");
                // After 0.3 s the angles have changed, so the legs keep moving.
                Assert.NotEqual(before, legs.Select(Off).ToArray());

                // A bone knocked far off is rebuilt from the rest pose on the next frame.
                var neck = bones.First(t => t.name == "Neck");
                // The neck is turned 150° about x. If the frame added its motion to this rotation
                // the neck would stay far off, so coming back under 45° shows it is rebuilt from
                // rest.
                neck.localRotation = Quaternion.AngleAxis(150f, Vector3.right) * neck.localRotation;
                Example.Host.Frames(Example.Host.FrameTime);
                Assert.True(Off("Neck") < 45f, Off("Neck").ToString());
            }
            finally
            {
                // The saved config value is put back whatever the outcome.
                Cfg.ProceduralAnim.Value = old;
                End();
            }
        }
    }
}
