using System.Linq;
using UnityEngine;
using Xunit;

namespace Hati.Tests
{
    /// <summary>The new leaps (HatiLeapDriver on LeapOverlay), the dog idles (HatiIdles) and the look after a move.</summary>
    public class LeapTests
    {
        private static Player Me => Player.m_localPlayer;

        // Sends Hati as the admin does; it stalks the player from afar. Boot.Fresh leaves the last
        // test's wolf ZDOs, which would refuse the spawn.
        private static HatiController Stalker()
        {
            Boot.Fresh();
            Boot.ClearWolves();
            Boot.Play("hati_unlock", "hati_spawn", "wait 1");
            return HatiController.All.Single(h => h && !h.Look.IsShadow);
        }

        // The wolf's move as HatiCombat broadcasts it to every client.
        private static void Broadcast(HatiController hc, Move m, Vector3 point, float wind) =>
            hc.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "Hati_Move", (int)m, point, wind);

        private static Transform Bone(Component c, string name) =>
            c.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        [Fact]
        public void PounceBendsTheBodyThroughTheLeapAndPutsItBack()
        {
            var hc = Stalker();
            // The back and the body's centre: the leap moves them, the old poses never do.
            Transform spine = Bone(hc, "Spine1"), cg = Bone(hc, "CG");
            Quaternion spine0 = spine.localRotation;
            Vector3 cg0 = cg.localPosition;

            Broadcast(hc, Move.Pounce, Me.transform.position, HatiCombat.PounceWind);
            string printed = Boot.Play("wait 0.5");
            Assert.Contains("Bond et repli : nouvelles animations actives.", printed);
            Assert.True(Quaternion.Angle(spine.localRotation, spine0) > 2f, "crouch: the back bends");
            Assert.True((cg.localPosition - cg0).magnitude > 0.05f, "crouch: the body sinks");

            // The leap has faded out: each bone it wrote is back where the frame left it.
            Boot.Play("wait 4");
            Assert.True(Quaternion.Angle(spine.localRotation, spine0) < 0.01f);
            Assert.True((cg.localPosition - cg0).magnitude < 0.001f);
        }

        [Fact]
        public void BreathJetAndAimFollowTheHead()
        {
            var hc = Stalker();
            var look = hc.Look;
            Broadcast(hc, Move.Breath, hc.transform.position, HatiCombat.BreathWind);
            Boot.Play("wait 1");
            Vector3 aim = look.BreathAim, body = hc.transform.forward;
            Boot.Play("wait 1.2");
            // HatiCombat aims the breath's blows along BreathAim while it is fresh.
            Assert.True(look.BreathAimFresh);
            var jet = hc.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "Hati_FrostBreath");
            Assert.True(jet.isPlaying && jet.particleCount > 0);
            Assert.True(Vector3.Angle(jet.transform.forward, look.BreathAim) < 0.5f, "the jet leaves along the aim");
            // The head sweeps across the player, within the blows' 24° cone, while the body stands.
            Vector3 to = Geo.Flat(Me.transform.position - hc.transform.position);
            Assert.True(Vector3.Angle(Geo.Flat(look.BreathAim), to) < 24f);
            Assert.True(Vector3.Angle(hc.transform.forward, body) < 1f);
            Assert.True(Vector3.Angle(Geo.Flat(look.BreathAim), Geo.Flat(aim)) > 10f);
        }

        [Fact]
        public void NoDogIdlesLeavesTheWolvesWithoutTheDogsIdles()
        {
            Boot.Up();
            Assert.True(Cfg.CleanIdles.Value);
            var wolf = ZNetScene.instance.GetPrefab("Wolf");
            Assert.Contains("idle_scratch", wolf.GetComponent<BaseAI>().m_idleAnimations);
            foreach (var prefab in HatiSpawner.Wolves())
                Assert.Empty(prefab.GetComponent<BaseAI>().m_idleAnimations);

            // Off, a wolf keeps them.
            try
            {
                Cfg.CleanIdles.Value = false;
                HatiIdles.Apply(wolf);
                Assert.Contains("idle_scratch", wolf.GetComponent<BaseAI>().m_idleAnimations);
            }
            finally { Cfg.CleanIdles.Value = true; }
        }

        [Fact]
        public void AfterAMoveTheWolfWatchesThePlayerAgain()
        {
            var hc = Stalker();
            var look = hc.Look;
            float Off()
            {
                var eyes = (look.EyeL.transform.position + look.EyeR.transform.position) * 0.5f;
                return Vector3.Angle(eyes - look.Head.position, Me.GetHeadPoint() - eyes);
            }
            Assert.Equal(Phase.Stalk, hc.CurrentPhase);
            Assert.True(Off() < 2f, "stalking, it looks at the player");

            Broadcast(hc, Move.Pounce, Me.transform.position, HatiCombat.PounceWind);
            Boot.Play("wait 3.5");
            Assert.True(Off() > 5f, "during the move, it does not");

            Boot.Play("wait 1.5");
            Assert.True(Off() < 2f, "the move over, it looks at the player again");
        }
    }
}
