/*
 * Tests drive the game through Boot console orders and a routed howl RPC to check the red screen
 * veil a Hati howl casts and the mist particles of the hunt and of the vanish. Veil and Mist
 * return their effect only while it is visibly on screen, so a test can assert that a fade has
 * finished with Assert.Null. HuntingHati and Hunt set up a night hunt with one real Hati. Each
 * test starts from Boot.Fresh and restores the config and the wolves in finally, so no state leaks
 * into later tests.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hati.Tests
{
    public class VeilMistTests
    {
        // The veil's image as it is now, or null when the veil is not on screen.
        private static Image Veil()
        {
            var v = Object.FindObjectsByType<HowlVignette>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            var img = v ? v.GetComponentInChildren<Image>(true) : null;
            // An inactive veil or one faded to zero alpha also counts as absent.
            return img && v.gameObject.activeInHierarchy && img.color.a > 0f ? img : null;
        }

        // The howl as every client gets it from a wolf: id, place, fire radius, eclipse, fire trail.
        private static void HowlAt(Vector3 pos, bool eclipse)
        {
            // The fields are written in the order the howl reader takes them: id, position,
            // radius, eclipse flag, trail flag.
            var w = new ZPackage();
            w.Write(ZDOID.None);
            w.Write(pos);
            // With a fire radius of 60, the veil reaches 1.5 × 60 = 90 m, the bound the distance
            // assertions use.
            w.Write(60f);
            w.Write(eclipse);
            w.Write(false);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Howl, w);
        }

        private static Vector3 Ahead(float d) => Player.m_localPlayer.transform.position + new Vector3(d, 0f, 0f);

        // Hati called by the admin order at night, hunting.
        private static HatiController HuntingHati()
        {
            Boot.ClearWolves(unlock: true);
            Boot.Play("tod 0.9", "hati_spawn", "hati_hunt");
            // Single throws unless exactly one non-fake Hati exists, which ClearWolves before the
            // spawn ensures.
            return HatiController.All.Single(h => h && !h.Fake);
        }

        [Fact]
        public void HatiHowlNearThePlayerVeilsTheScreenAtItsStrengthThenFades()
        {
            Boot.Fresh();
            // The setting is saved here and put back in finally, so turning it on does not carry
            // over into other tests.
            bool old = Cfg.HowlScreenVeil.Value;
            try
            {
                Cfg.HowlScreenVeil.Value = true;
                var hati = HuntingHati();
                var me = Player.m_localPlayer;
                // At 30 m the alpha would be 0.85 × (1 − 30/90) ≈ 0.57, but the test uses the
                // measured distance because the ground height changes it.
                Vector3 at = hati.transform.position + new Vector3(30f, 0f, 0f);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                me.transform.position = at;
                Boot.Play("hati_howl", "wait 1");
                var img = Veil();
                Assert.NotNull(img);
                // Within 1.5 × FireRadius (90 m) the strength is 1 − distance / 90, on 0.85 for the normal veil.
                float d = Vector3.Distance(hati.transform.position, me.transform.position);
                Assert.Equal(0.85f * (1f - d / 90f), img.color.a, 2);
                Assert.Equal(new Color(0.32f, 0.02f, 0.03f), new Color(img.color.r, img.color.g, img.color.b));
                // At 3.5 s after the howl, the normal veil has fully faded.
                Boot.Play("wait 2.5");
                Assert.Null(Veil());
            }
            finally
            {
                Cfg.HowlScreenVeil.Value = old;
                Boot.ClearWolves(unlock: true);
            }
        }

        [Fact]
        public void VeilIsClampedAtTheEdgeAbsentBeyondReachOrWhenOffAndDarkerLongerInTheEclipse()
        {
            Boot.Fresh();
            bool old = Cfg.HowlScreenVeil.Value;
            try
            {
                Cfg.HowlScreenVeil.Value = true;
                Boot.Play("wait 3.5");
                HowlAt(Ahead(85f), false);
                // At 85 m, 1 − 85/90 ≈ 0.06, yet the expected alpha is 0.85 × 0.25: inside the
                // reach the strength has a floor of 0.25.
                Assert.Equal(0.85f * 0.25f, Veil().color.a, 3);
                // The first veil must fade before the next howl, so the null at the next check can
                // come only from the 95 m howl.
                Boot.Play("wait 2.5");
                HowlAt(Ahead(95f), false);
                // 95 m is beyond the 90 m reach, so no veil appears.
                Assert.Null(Veil());
                Cfg.HowlScreenVeil.Value = false;
                // With the setting off, even a howl 5 m away shows nothing.
                HowlAt(Ahead(5f), false);
                Assert.Null(Veil());

                Cfg.HowlScreenVeil.Value = true;
                HowlAt(Ahead(0f), true);
                // The eclipse veil at zero distance is darker, with an alpha of 0.95 instead of
                // 0.85.
                Assert.Equal(new Color(0.16f, 0f, 0.02f, 0.95f), Veil().color);
                Boot.Play("wait 2.7");
                // The eclipse veil is still up at 2.7 s and gone by 3.3 s, which is longer than
                // the normal fade.
                Assert.NotNull(Veil());
                Boot.Play("wait 0.6");
                Assert.Null(Veil());
            }
            finally { Cfg.HowlScreenVeil.Value = old; }
        }

        // The hunt sky, with the player outdoors, long enough for the mist to rise in full.
        private static void Hunt()
        {
            HuntingHati();
            Boot.Play("wait 3.5");
        }

        private static ParticleSystem Mist()
        {
            // The mist is found by its child name under the runtime instance.
            var t = HatiRuntime.Instance.transform.Find("Hati_HuntMist");
            var ps = t ? t.GetComponent<ParticleSystem>() : null;
            return ps && ps.gameObject.activeInHierarchy && ps.isPlaying && ps.particleCount > 0 ? ps : null;
        }

        [Fact]
        public void MistRisesWithTheHuntSkyOutdoorsAndGoesIndoors()
        {
            Boot.Fresh();
            try
            {
                Hunt();
                Assert.True(HatiSky.BloodActive);
                var ps = Mist();
                Assert.NotNull(ps);
                Assert.Equal(new Color(0.30f, 0.12f, 0.12f, 0.22f), ps.main.startColor.color);
                Assert.Equal(14f, ps.emission.rateOverTime.constant);
                Assert.Same(HatiFx.SoftParticle, ps.GetComponent<ParticleSystemRenderer>().sharedMaterial);

                var p = Player.m_localPlayer;
                // The test asserts that the player counts as indoors at this height, which is what
                // should stop the mist.
                p.transform.position = p.transform.position + Vector3.up * 3500f;
                Boot.Play("wait 3.5");
                Assert.True(p.InInterior());
                Assert.Null(Mist());
            }
            finally { Boot.ClearWolves(unlock: true); }
        }

        [Fact]
        public void VanishMistFadesWhereTheCameraStandsInIt()
        {
            Boot.Fresh();
            var cam = Camera.main.transform;
            var home = cam.localPosition;
            try
            {
                Boot.ClearWolves(unlock: true);
                // The heavy hit makes Hati vanish, and the 0.6 s wait lets the vanish mist emit
                // its particles.
                Boot.Play("tod 0.9", "hati_spawn", "wait 1", "hit Hati 100000", "wait 0.6");
                var mist = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
                    .Single(ps => ps.name == "Mist" && ps.transform.parent.name == "Hati_Vanish");
                Assert.Equal(ParticleSystemGradientMode.TwoColors, mist.main.startColor.mode);
                // The buffer is sized to the count at this moment, and the second GetParticles
                // fills at most that many.
                var buf = new ParticleSystem.Particle[mist.particleCount];
                mist.GetParticles(buf);
                // The camera walks into the cloud: the wisps at the lens go clear, the far ones stay.
                cam.position = buf[0].position;
                // One frame lets the fade react to the new camera position.
                Example.Host.Frames(Example.Host.FrameTime);
                int n = mist.GetParticles(buf), near = 0, far = 0;
                for (int i = 0; i < n; i++)
                {
                    float d = Vector3.Distance(buf[i].position, cam.position);
                    // startColor alpha is a byte from 0 to 255, so near wisps must be exactly 0
                    // and far ones above 100.
                    if (d < 0.5f) { near++; Assert.Equal(0, buf[i].startColor.a); }
                    if (d > 8f) { far++; Assert.True(buf[i].startColor.a > 100, "a far wisp faded: " + buf[i].startColor.a); }
                }
                Assert.True(near > 0 && far > 0, $"{near} near and {far} far");
            }
            finally
            {
                cam.localPosition = home;
                Boot.ClearWolves(unlock: true);
            }
        }

        [Fact]
        public void HatiFxBrumeTurnsTheMistOff()
        {
            Boot.Fresh();
            try
            {
                // The console reply text is asserted exactly as the order prints it.
                Assert.Contains("brume : coupé", Boot.Play("hati_fx brume"));
                Hunt();
                Assert.True(HatiSky.BloodActive);
                Assert.Null(Mist());
            }
            finally
            {
                // hati_fx brume turned the mist flag off, so it is set back to true here for later
                // tests.
                FxDebug.Mist = true;
                Boot.ClearWolves(unlock: true);
            }
        }
    }
}
