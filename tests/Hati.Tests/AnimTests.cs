using System;
using System.Collections.Generic;
using Hati.Anim;
using Xunit;

namespace Hati.Tests
{
    public class AnimTests
    {
        // ---- a small wolf skeleton standing on y = 0, facing +z, 1 unit tall at the back ----

        // name, parent, world position: the stand-in wolf's skeleton under a root "Wolf" at the
        // origin.
        static readonly List<(string Name, string Parent, float X, float Y, float Z)> Bones = Skeleton();

        static List<(string Name, string Parent, float X, float Y, float Z)> Skeleton()
        {
            var list = new List<(string Name, string Parent, float X, float Y, float Z)> { ("Wolf", null, 0f, 0f, 0f) };
            foreach (var b in Vanilla.WolfBones()) list.Add((b.Name, b.Parent ?? "Wolf", b.X, b.Y, b.Z));
            return list;
        }

        // Legs are turned so that each bone's local forward (the hinge WolfRig reads) lies across
        // the body, as on a real rig.
        static Q WorldRot(string name, int i)
        {
            bool leg = name.StartsWith("L ") || name.StartsWith("R ");
            if (!leg) return Q.AngleAxis(3f * i, V3.Right);
            // Local forward across the body, with a roll about it that differs per bone.
            return Q.AngleAxis(name.StartsWith("L ") ? -90f : 90f, V3.Up) * Q.AngleAxis(17f * i, V3.Fwd);
        }

        static WolfRig Rig(params string[] without)
        {
            var list = new List<(string Name, string Parent, float X, float Y, float Z)>(Bones);
            list.RemoveAll(b => Array.IndexOf(without, b.Name) >= 0);
            int n = list.Count;
            var names = new string[n]; var parents = new int[n];
            var lp = new V3[n]; var lr = new Q[n]; var scale = new float[n];
            for (int i = 0; i < n; i++)
            {
                var b = list[i];
                names[i] = b.Name; scale[i] = 1f;
                parents[i] = b.Parent == null ? -1 : list.FindIndex(p => p.Name == b.Parent);
                V3 wp = new V3(b.X, b.Y, b.Z); Q wr = WorldRot(b.Name, i);
                if (parents[i] < 0) { lp[i] = wp; lr[i] = wr; continue; }
                var p = list[parents[i]];
                Q pr = WorldRot(p.Name, parents[i]);
                lp[i] = pr.Inverse * (wp - new V3(p.X, p.Y, p.Z));
                lr[i] = pr.Inverse * wr;
            }
            return new WolfRig(names, parents, lp, lr, scale);
        }

        static readonly GroundFn Flat = (float x, float z, float yRef, out float h, out V3 n) =>
        {
            h = 0f; n = V3.Up; return true;
        };

        static void Near(V3 want, V3 got, float tol)
        {
            Assert.True(V3.Dist(want, got) < tol, $"want ({want.x:0.000}, {want.y:0.000}, {want.z:0.000}), got ({got.x:0.000}, {got.y:0.000}, {got.z:0.000})");
        }

        // Same rotation: it turns the forward and up axes alike.
        static void Near(Q want, Q got, float tol)
        {
            Near(want * V3.Fwd, got * V3.Fwd, tol); Near(want * V3.Up, got * V3.Up, tol);
        }

        // Rig space is the root's: for a root at `root`, unturned, at scale 1, a world point is
        // root + the rig point.

        // The lower of a paw's heel and toe points, in world space.
        static float PawLow(WolfRig r, Limb l, V3 root)
        {
            int p = l.Paw;
            return root.y + Math.Min((r.Wp[p] + r.Wr[p] * l.SoleLocal).y, (r.Wp[p] + r.Wr[p] * l.ToeLocal).y);
        }

        // A paw's heel, in world space.
        static V3 PawWorld(WolfRig r, Limb l, V3 root)
        {
            int p = l.Paw;
            return root + r.Wp[p] + r.Wr[p] * l.SoleLocal;
        }

        static bool Finite(WolfRig r)
        {
            for (int i = 0; i < r.N; i++)
                if (!float.IsFinite(r.Wp[i].x + r.Wp[i].y + r.Wp[i].z)) return false;
            return true;
        }

        // ---- WolfRig ----

        [Fact]
        public void Rig_FullSkeleton_IsComplete_AndFkAndIkKeepTheRestPose()
        {
            WolfRig r = Rig();
            Assert.True(r.Ok);
            Assert.Equal("", r.Missing);
            Assert.False(r.Write[0]);
            Assert.True(r.Write[r.Head] && r.Write[r.LH.D] && r.Write[r.Tail[3]]);

            // Rest world transforms are the skeleton's, and a pose is undone by Reset and FK.
            for (int i = 0; i < r.N; i++) Near(new V3(Bones[i].X, Bones[i].Y, Bones[i].Z), r.RestWp[i], 1e-4f);
            r.Rotate(r.Spine, Q.AngleAxis(25f, V3.Right));
            r.Rotate(r.LF.A, Q.AngleAxis(-40f, V3.Right));
            Assert.True(V3.Dist(r.Wp[r.Head], r.RestWp[r.Head]) > 0.1f);
            r.Reset(); r.FK();
            for (int i = 0; i < r.N; i++) { Near(r.RestWp[i], r.Wp[i], 1e-4f); Near(r.RestWr[i], r.Wr[i], 1e-4f); }

            // Solving each leg toward its own rest paw reaches it and gives back the rest bones.
            foreach (Limb l in r.Limbs)
            {
                float miss = l.Front
                    ? r.SolveFront(l, r.RestWp[l.C], r.RestWr[l.C], l.HingeRest)
                    : r.SolveHind(l, r.RestWp[l.D], r.RestWr[l.D], l.HingeRest, r.RestWp[l.D] - r.RestWp[l.C], V3.Right);
                Assert.True(miss < 1e-3f, l.Name + " misses its rest paw by " + miss);
                foreach (int b in new[] { l.A, l.B, l.C })
                {
                    Near(r.RestWp[b], r.Wp[b], 1e-3f);
                    Near(r.RestWr[b], r.Wr[b], 1e-3f);
                }
            }
        }

        [Fact]
        public void Rig_FrontIk_StopsAtTheElbowCap()
        {
            WolfRig r = Rig();
            Limb l = r.LF;
            // Straight down, far past the leg's length.
            V3 far = r.RestWp[l.A] + new V3(0f, -2f, 0f);
            float miss = r.SolveFront(l, far, r.RestWr[l.C], l.HingeRest);
            Assert.True(miss > 1f);
            V3 up = r.Wp[l.A] - r.Wp[l.B], down = r.Wp[l.C] - r.Wp[l.B];
            float deg = (float)Math.Acos(V3.Dot(up.Normalized, down.Normalized)) * 57.29578f;
            Assert.InRange(deg, WolfRig.FrontMaxDeg - 0.5f, WolfRig.FrontMaxDeg + 0.5f);
            // The bones keep their lengths.
            Assert.Equal(l.La, up.Length, 3);
            Assert.Equal(l.Lb, down.Length, 3);
        }

        [Fact]
        public void Rig_MissingBones_AreNamed_AndNothingIsWritten()
        {
            WolfRig r = Rig("R Ear", "L Foot");
            Assert.False(r.Ok);
            Assert.Equal("R Ear, L Foot", r.Missing);
            Assert.DoesNotContain(true, r.Write);
        }

        // ---- WolfMotion ----

        [Fact]
        public void Motion_StandingStill_KeepsPawsOnTheirRestSpots()
        {
            WolfRig r = Rig();
            var mo = new WolfMotion(r, 7);
            var input = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            for (int f = 0; f < 180; f++) { input.Time = f / 60f; mo.Update(input); }

            Assert.True(Finite(r));
            foreach (Limb l in r.Limbs) Near(l.RestSole, PawWorld(r, l, V3.Zero), 0.02f);
            // The body breathes and sways a little but stays where it stands.
            Near(r.RestWp[r.CG], r.Wp[r.CG], 0.06f);
        }

        [Fact]
        public void Motion_Walking_StepsEveryPawForwardOnTheGround()
        {
            WolfRig r = Rig();
            var mo = new WolfMotion(r, 7);
            var input = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            const float speed = 1.2f;
            var lifted = new float[4];
            float lowest = 0f;
            V3 root = V3.Zero;
            for (int f = 0; f < 240; f++)
            {
                root = new V3(0f, 0f, speed * f / 60f);
                input.Time = f / 60f; input.RootPos = root;
                mo.Update(input);
                float onGround = float.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    float y = PawLow(r, r.Limbs[i], root);
                    lifted[i] = Math.Max(lifted[i], y);
                    onGround = Math.Min(onGround, y);
                    // The heel; the toes may curl a little under the ground line as a swinging
                    // paw comes down.
                    lowest = Math.Min(lowest, PawWorld(r, r.Limbs[i], root).y);
                }
                // Some paw always carries the body.
                if (f > 10) Assert.True(onGround < 0.02f, "no paw on the ground at frame " + f);
                // The back stays at about its standing height.
                Assert.InRange(r.Wp[r.CG].y, 0.65f, 0.95f);
            }

            Assert.True(Finite(r));
            Assert.True(lowest > -0.02f, "a paw sank into the ground: " + lowest);
            // Every paw has lifted for a step and is now under the body that moved 4.8 units.
            for (int i = 0; i < 4; i++)
            {
                Limb l = r.Limbs[i];
                Assert.True(lifted[i] > 0.03f, l.Name + " never lifted");
                V3 paw = PawWorld(r, l, root);
                Assert.InRange(paw.z - root.z, l.RestSole.z - 0.6f, l.RestSole.z + 0.6f);
                Assert.InRange(paw.x, l.RestSole.x - 0.1f, l.RestSole.x + 0.1f);
            }
            Near(new V3(0f, r.RestWp[r.CG].y, root.z), root + r.Wp[r.CG], 0.25f);
        }

        [Fact]
        public void Motion_StartingAgainAfterAShortWalk_LiftsAPawAtOnce()
        {
            WolfRig r = Rig();
            var mo = new WolfMotion(r, 7);
            var input = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            V3 root = V3.Zero;
            // A third of a second of walking from frame 60, a rest of over three seconds, then the
            // same walk again from frame 280: each start lifts its lead paw within 0.2 s.
            float first = 0f, again = 0f;
            for (int f = 0; f < 292; f++)
            {
                if (f >= 60 && f < 80 || f >= 280) root = root + new V3(0f, 0f, 1.2f / 60f);
                input.Time = f / 60f; input.RootPos = root;
                mo.Update(input);
                foreach (Limb l in r.Limbs)
                {
                    if (f >= 60 && f < 72) first = Math.Max(first, PawLow(r, l, root));
                    if (f >= 280) again = Math.Max(again, PawLow(r, l, root));
                }
            }
            Assert.True(first > 0.03f, "no paw lifted at the first start: " + first);
            Assert.True(again > 0.03f, "no paw lifted when the walk started again: " + again);
        }

        [Fact]
        public void Motion_TurningOnTheSpot_LooksIntoTheTurnAndStepsAround()
        {
            WolfRig r = Rig();
            var mo = new WolfMotion(r, 7);
            var input = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            float look = 0f; int n = 0;
            // A right turn (positive yaw about up) of 180 degrees in 2 s, then 1.5 s of rest.
            for (int f = 0; f < 210; f++)
            {
                input.RootRot = Q.AngleAxis(Math.Min(f, 120) * 1.5f, V3.Up);
                mo.Update(input);
                // Rig space turns with the root: +x is the wolf's right.
                if (f > 30 && f < 120) { look += (r.Wr[r.Head] * V3.Fwd).x; n++; }
            }
            Assert.True(look / n > 0.1f, "head does not lead the turn: " + look / n);
            // The paws have stepped round with the body and stand near their rest spots again.
            foreach (Limb l in r.Limbs) Near(l.RestSole, PawWorld(r, l, V3.Zero), 0.12f);
        }

        [Fact]
        public void Motion_Hit_JoltsTheBodyThenSettles()
        {
            WolfRig hitRig = Rig(), calmRig = Rig();
            var hit = new WolfMotion(hitRig, 5);
            var calm = new WolfMotion(calmRig, 5);
            var hitIn = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            var calmIn = new WolfInput { Dt = 1f / 60f, Ground = Flat };
            float jolt = 0f;
            for (int f = 0; f < 240; f++)
            {
                // Struck from behind once, at frame 30; the other wolf is left alone.
                hitIn.Hit = f == 30; hitIn.HitDir = V3.Fwd;
                hit.Update(hitIn); calm.Update(calmIn);
                jolt = Math.Max(jolt, V3.Dist(hitRig.Wp[hitRig.Head], calmRig.Wp[calmRig.Head]));
            }
            Assert.True(jolt > 0.02f, "the hit did not move the head: " + jolt);
            // Three and a half seconds later both stand the same.
            Near(calmRig.Wp[calmRig.CG], hitRig.Wp[hitRig.CG], 0.002f);
            Near(calmRig.Wp[calmRig.Head], hitRig.Wp[hitRig.Head], 0.002f);
        }

        // ---- LeapOverlay on top of WolfMotion ----

        sealed class Leap
        {
            public readonly WolfRig R = Rig();
            public readonly WolfMotion Mo;
            public readonly LeapOverlay Ov;
            public readonly WolfInput W = new WolfInput { Ground = Flat };
            public readonly LeapInput L = new LeapInput { Ground = Flat };
            public Leap() { Mo = new WolfMotion(R, 3); Ov = new LeapOverlay(R); }

            public void Frame(float dt, V3 root, int move, float t, float wind)
            {
                W.Dt = L.Dt = dt; W.Time += dt;
                W.RootPos = L.RootPos = root;
                W.Grounded = root.y < 0.01f;
                L.Move = move; L.T = t; L.Wind = wind;
                Mo.Update(W);
                Ov.Apply(L);
                // The overlay blends the local pose only (what the host writes to the bones), so
                // the world pose is read after FK.
                R.FK();
            }
        }

        [Fact]
        public void Leap_Pounce_CrouchesTucksTheForepawsAndLandsOnFourPaws()
        {
            var k = new Leap();
            WolfRig r = k.R;
            const float dt = 1f / 60f, wind = 0.6f, flight = 0.6f, up = 4f;
            for (int f = 0; f < 30; f++) k.Frame(dt, V3.Zero, 0, 0f, 0f);
            Assert.False(k.Ov.Active);
            float restCg = r.Wp[r.CG].y;

            // Wind-up on the spot: the hindquarters load and the body sinks.
            float t = 0f;
            for (; t < wind - 0.1f; t += dt) k.Frame(dt, V3.Zero, 1, t, wind);
            Assert.True(k.Ov.Active);
            Assert.True(r.Wp[r.CG].y < restCg - 0.06f, "no crouch: " + r.Wp[r.CG].y);
            foreach (Limb l in r.Limbs) Assert.True(PawLow(r, l, V3.Zero) < 0.02f, l.Name + " left the ground in the wind-up");

            // Flight: a ballistic arc forward; at the top the forepaws are drawn up to the body.
            float g = 2f * up / flight, t0 = t;
            V3 root = V3.Zero;
            float tucked = float.MaxValue;
            for (; t < t0 + flight; t += dt)
            {
                float s = t - t0;
                root = new V3(0f, Math.Max(0f, up * s - 0.5f * g * s * s), 3f * s);
                k.Frame(dt, root, 1, t, wind);
                if (s > 0.2f && s < 0.4f)
                    foreach (Limb l in new[] { r.LF, r.RF })
                        tucked = Math.Min(tucked, PawLow(r, l, root) - root.y);
                Assert.True(Finite(r));
            }
            Assert.True(tucked > 0.1f, "forepaws hang under the body in flight: " + tucked);

            // Landing and settling: four paws back on the ground, then the overlay fades out.
            root = new V3(0f, 0f, root.z);
            for (int f = 0; f < 150; f++, t += dt) k.Frame(dt, root, 1, t, wind);
            foreach (Limb l in r.Limbs) Assert.InRange(PawLow(r, l, root), -0.03f, 0.02f);
            Assert.False(k.Ov.Active);
            Near(new V3(0f, restCg, root.z), root + r.Wp[r.CG], 0.08f);
        }

        [Fact]
        public void Leap_Breath_TurnsTheMouthTowardATargetOnTheSide()
        {
            float Aim(float side)
            {
                var k = new Leap();
                k.L.Targets = new[] { new V3(2f * side, 0.5f, 3f) };
                k.L.TargetCount = 1;
                const float dt = 1f / 60f, wind = 0.5f;
                float sum = 0f; int n = 0;
                for (float t = 0f; t < wind + 2f; t += dt)
                {
                    k.Frame(dt, V3.Zero, 2, t, wind);
                    if (t > wind + 0.3f)
                    {
                        Assert.True(k.Ov.Breathing);
                        sum += k.Ov.BreathDirWorld.x; n++;
                    }
                }
                Assert.True(Math.Abs(k.Ov.BreathDirWorld.Length - 1f) < 1e-3f);
                return sum / n;
            }
            Assert.True(Aim(1f) > 0.2f);
            Assert.True(Aim(-1f) < -0.2f);
        }
    }
}
