using System;
using System.Collections.Generic;

namespace Hati.Anim
{
    /// <summary>
    /// Bones are stored parent-first. FK fills world transforms in one pass by index, so every
    /// parent index must be lower than its child's.
    /// </summary>
    internal sealed class WolfRig
    {
        public readonly int N;
        public readonly string[] Names;
        public readonly int[] Parent;
        public readonly V3[] RestLp, Lp;            // local position + rotation (pose)
        public readonly Q[] RestLr, Lr;
        public readonly V3[] Wp, RestWp;            // world position
        public readonly Q[] Wr, RestWr;
        public readonly float[] RestS, Ws;
        public readonly bool[] Write;
        public readonly List<int>[] Children;

        public readonly int CG, Pelvis, Spine, Spine1, Spine2, Neck, Head, Jaw, Tongue, EarL, EarR, CheekL, CheekR;
        public readonly int[] Tail;
        public readonly Limb LF, RF, LH, RH;
        public readonly Limb[] Limbs;

        public void Reset()
        {
            // Restores only the local pose. World arrays stay stale until FK or UpdateBone runs.
            Array.Copy(RestLp, Lp, N);
            Array.Copy(RestLr, Lr, N);
        }
        public void FK() { for (int i = 0; i < N; i++) UpdateBone(i); }
        public void UpdateBone(int i)
        {
            int p = Parent[i];
            if (p < 0) { Wp[i] = Lp[i]; Wr[i] = Lr[i]; Ws[i] = RestS[i]; return; }
            // Scale is uniform: the parent's accumulated scale stretches the local offset before
            // the parent's rotation turns it.
            Wp[i] = Wp[p] + Wr[p] * (Lp[i] * Ws[p]);
            Wr[i] = Wr[p] * Lr[i];
            Ws[i] = Ws[p] * RestS[i];
        }
        public void UpdateSubtree(int i)
        {
            UpdateBone(i);
            var c = Children[i];
            for (int k = 0; k < c.Count; k++) UpdateSubtree(c[k]);
        }
        // Write a WORLD rotation for a bone so its world ORIENTATION is exact.
        public void SetWorldRot(int i, Q q)
        {
            int p = Parent[i];
            // Reads the parent's current world rotation, so the parent must be up to date first.
            // Children are not refreshed here.
            Lr[i] = p >= 0 ? (Wr[p].Inverse * q).Normalized : q;
            Wr[i] = q;
        }
        // Write a WORLD position for a bone (local position is recovered from its
        // parent).
        public void SetWorldPos(int i, V3 pos)
        {
            int p = Parent[i];
            // This inverts UpdateBone's position step. A zero parent scale makes it divide by
            // zero.
            Lp[i] = p >= 0 ? Wr[p].Inverse * (pos - Wp[p]) / Ws[p] : pos;
            Wp[i] = pos;
        }
        // compose a world-space rotation (about any joint: subtree translates,
        // bind rotations preserved)
        public void Rotate(int i, Q r) { SetWorldRot(i, r * Wr[i]); UpdateSubtree(i); }
        // the cumulative world ROTATION change a bone has accrued from bind
        public Q Delta(int i) { return Wr[i] * RestWr[i].Inverse; }

        public WolfRig(string[] names, int[] parents, V3[] lp, Q[] lr, float[] scale)
        {
            // The arrays are kept by reference, so the caller's arrays become the rest pose.
            N = names.Length; Names = names; Parent = parents; RestLp = lp; RestLr = lr;
            RestS = scale;
            Lp = new V3[N]; Wp = new V3[N]; RestWp = new V3[N];
            Lr = new Q[N]; Wr = new Q[N]; RestWr = new Q[N];
            Ws = new float[N]; Write = new bool[N];
            Children = new List<int>[N];
            for (int i = 0; i < N; i++) Children[i] = new List<int>();
            for (int i = 0; i < N; i++) if (parents[i] >= 0) Children[parents[i]].Add(i);
            Reset(); FK();
            // Rest world transforms are snapshotted from the rest pose before any solve runs.
            Array.Copy(Wp, RestWp, N); Array.Copy(Wr, RestWr, N);
            var miss = new List<string>();
            // An unknown name yields -1 and is collected for Missing.
            int X(string n) { int i = Array.IndexOf(names, n); if (i < 0) miss.Add(n); return i; }
            CG = X("CG"); Pelvis = X("Pelvis"); Spine = X("Spine"); Spine1 = X("Spine1"); Spine2 = X("Spine2");
            Neck = X("Neck"); Head = X("Head"); Jaw = X("Jaw"); Tongue = X("Tongue"); EarL = X("L Ear"); EarR = X("R Ear");
            CheekL = X("L Cheek"); CheekR = X("R Cheek");
            Tail = new int[] { X("Tail"), X("Tail1"), X("Tail2"), X("Tail3") };
            LF = new Limb { Name = "LF", Front = true, Left = true, Index = 0, A = X("L UpperArm"), B = X("L Forearm"), C = X("L Hand"), Clav = X("L Clavicle") };
            RF = new Limb { Name = "RF", Front = true, Left = false, Index = 1, A = X("R UpperArm"), B = X("R Forearm"), C = X("R Hand"), Clav = X("R Clavicle") };
            LH = new Limb { Name = "LH", Front = false, Left = true, Index = 2, A = X("L Thigh"), B = X("L Calf"), C = X("L HorseLink"), D = X("L Foot") };
            RH = new Limb { Name = "RH", Front = false, Left = false, Index = 3, A = X("R Thigh"), B = X("R Calf"), C = X("R HorseLink"), D = X("R Foot") };
            Limbs = new[] { LF, RF, LH, RH };
            Ok = miss.Count == 0;
            Missing = string.Join(", ", miss);
            // With any bone missing, limbs stay unset and no bone is flagged for Write, since -1
            // indices would fail in SetupLimb.
            if (!Ok) return;
            foreach (var l in Limbs) SetupLimb(l);
            // Roots are never written, even when Known lists them.
            for (int i = 0; i < N; i++) Write[i] = parents[i] >= 0 && Known.Contains(names[i]);
        }
        public string Missing { get; } = "";
        public bool Ok { get; }

        void SetupLimb(Limb l)
        {
            int paw = l.Paw;
            l.La = V3.Dist(RestWp[l.A], RestWp[l.B]);
            l.Lb = V3.Dist(RestWp[l.B], RestWp[l.C]);
            if (!l.Front) l.Lc = V3.Dist(RestWp[l.C], RestWp[l.D]);
            l.RestRoot = RestWp[l.A];
            l.RestJoint = RestWp[paw];
            l.RestPawWr = RestWr[paw];
            // The hinge is bone A's local forward axis at rest, expressed in world space.
            l.HingeRest = (RestWr[l.A] * V3.Fwd).Normalized;
            V3 rootToC = (RestWp[l.C] - RestWp[l.A]).Normalized;
            V3 hingeProj = V3.ProjectOnPlane(l.HingeRest, rootToC).Normalized;
            V3 side = V3.Cross(hingeProj, rootToC);
            // Records which side of the root-to-C line the middle joint sat at rest, so TwoBone
            // bends the same way.
            l.Bend = V3.Dot(RestWp[l.B] - RestWp[l.A], side) >= 0f ? 1f : -1f;
            // Fix terms map the aim basis back to the bind rotation. Aiming at the rest child with
            // the rest hinge reproduces RestWr.
            l.FixA = Basis(RestWp[l.B] - RestWp[l.A], hingeProj).Inverse * RestWr[l.A];
            l.FixB = Basis(RestWp[l.C] - RestWp[l.B], hingeProj).Inverse * RestWr[l.B];
            if (!l.Front) l.FixC = Basis(RestWp[l.D] - RestWp[l.C], hingeProj).Inverse * RestWr[l.C];
            // the sole lies flat at ground height in front of the paw joint
            float soleFwd = l.Front ? FrontSoleFwd : HindSoleFwd;
            float toeFwd = l.Front ? FrontToeFwd : HindToeFwd;
            V3 joint = l.RestJoint;
            // This assumes the rest pose stands on y = 0 facing +z.
            l.RestSole = new V3(joint.x, 0f, joint.z + soleFwd);
            l.RestToe = new V3(joint.x, 0f, joint.z + toeFwd);
            // Kept in paw-local space so the points follow the paw's rotation.
            l.SoleLocal = l.RestPawWr.Inverse * (l.RestSole - joint);  // heel
            l.ToeLocal = l.RestPawWr.Inverse * (l.RestToe - joint);   // tips
            if (!l.Front)
            {
                V3 met = RestWp[l.D] - RestWp[l.C];
                // Pitch in degrees from straight down, positive toward +z. (0,-1,0) gives 0 and
                // (0,-1,1) gives 45.
                l.MetPitch0 = M.Atan2(met.z, -met.y) * M.Rad2Deg;
                V3 leg = RestWp[l.D] - RestWp[l.A];
                l.LegPitch0 = M.Atan2(leg.z, -leg.y) * M.Rad2Deg;
            }
        }

        static Q Basis(V3 towardChild, V3 hinge)
        {
            // z points from the child back toward the bone. x is the hinge made perpendicular to
            // it.
            V3 z = (-towardChild).Normalized;
            V3 x = V3.ProjectOnPlane(hinge, z).Normalized;
            V3 y = V3.Cross(x, z);
            return Q.FromBasis(z, y, x);
        }

        // -------- IK --------
        // Two-bone solve: the proximal bone is aimed at the elbow/knee, the
        // distal one at the wrist/hock; the reach is limited by the joint caps.
        public const float FrontMinDeg = 40f;   // elbow bend lower limit
        /// <summary>
        /// The limits are the interior angle at the middle joint; 180 would be a straight leg.
        /// </summary>
        public const float FrontMaxDeg = 168f;  // elbow bend upper limit
        public const float HindMinDeg = 32f;    // hock bend lower limit
        public const float HindMaxDeg = 150f;   // hock bend upper limit

        // how far the paw's SOLE / TIPS lie in front of its carpal/tarsal joint,
        // in metres
        const float FrontSoleFwd = 0.177f, FrontToeFwd = 0.286f;
        const float HindSoleFwd = 0.199f, HindToeFwd = 0.312f;

        public static float SpanAt(float la, float lb, float jointDeg)
        {
            // Law of cosines for the distance across the joint. With la = lb = 0.3, 90 degrees
            // gives 0.424 and 180 gives 0.6.
            return M.Sqrt(la * la + lb * lb - 2f * la * lb * M.Cos(jointDeg * M.Deg2Rad));
        }
        // Position both bones. Returns where the middle joint lands.
        static V3 TwoBone(V3 a, float la, float lb, ref V3 target, V3 hinge, float bend,
            float minDeg, float maxDeg, out V3 plane)
        {
            V3 toTarget = target - a;
            float L = toTarget.Length;
            // A target sitting on the root falls back to straight down.
            V3 inward = L > 1e-6f ? toTarget / L : new V3(0f, -1f, 0f);
            // Clamping the distance between the spans at both limits keeps the joint angle inside
            // them. The caller's target moves with it.
            float span = M.Clamp(L, SpanAt(la, lb, minDeg), SpanAt(la, lb, maxDeg));
            target = a + inward * span;
            plane = V3.ProjectOnPlane(hinge, inward).Normalized;
            // When the hinge lies along the reach line the projection collapses, so the raw hinge
            // is used.
            if (plane.SqrLength < 1e-8f) plane = hinge;
            V3 side = V3.Cross(plane, inward) * bend;
            // This is the angle at the root between the reach line and the upper bone. The clamp
            // absorbs rounding past plus or minus 1.
            float cos = M.Clamp((la * la + span * span - lb * lb) / (2f * la * span), -1f, 1f);
            float sin = M.Sqrt(1f - cos * cos);
            return a + (inward * cos + side * sin) * la;
        }
        void Aim(int bone, V3 childPos, V3 plane, Q fix)
        {
            // Sets rotation only, so Wp[bone] must already be current.
            SetWorldRot(bone, Basis(childPos - Wp[bone], plane) * fix);
        }

        // FRONT: wrist chases the target; the arm will not extend past the
        // elbow cap.
        // Returns the residual wrist error (0 = the arm could reach it).
        public float SolveFront(Limb l, V3 wrist, Q pawRot, V3 hinge)
        {
            V3 target = wrist;
            V3 J = TwoBone(Wp[l.A], l.La, l.Lb, ref target, hinge, l.Bend,
                FrontMinDeg, FrontMaxDeg, out V3 plane);
            Aim(l.A, J, plane, l.FixA);
            UpdateBone(l.B);                 // chain off the NEW upper before elbow
            Aim(l.B, target, plane, l.FixB);
            UpdateBone(l.C);
            SetWorldRot(l.C, pawRot);        // wrist orientation only; position is
            UpdateSubtree(l.C);              //   whatever the forearm says
            // Nonzero only when the clamp moved the target.
            return V3.Dist(target, wrist);
        }

        // HIND. heel - metDir*Lc is the hock the metatarsus reaches forward from,
        // so the paw is planted on its heel.
        public float SolveHind(Limb l, V3 heel, Q pawRot, V3 hinge, V3 metDir, V3 sagAxis)
        {
            V3 root = Wp[l.A];
            metDir = metDir.Normalized;
            V3 target = heel - metDir * l.Lc;  // the hock it must reach
            V3 J = TwoBone(root, l.La, l.Lb, ref target, hinge, l.Bend,
                HindMinDeg, HindMaxDeg, out V3 plane);
            Aim(l.A, J, plane, l.FixA);
            UpdateBone(l.B);
            Aim(l.B, target, plane, l.FixB);
            UpdateBone(l.C);
            // Projects forward from the reached point. Its distance to heel measures how far the
            // clamp moved it.
            V3 reachedHeel = target + metDir.Normalized * l.Lc;
            Aim(l.C, reachedHeel, plane, l.FixC);   // plane stays with the thigh
            UpdateBone(l.D);
            SetWorldRot(l.D, pawRot);
            UpdateSubtree(l.D);
            return V3.Dist(reachedHeel, heel);
        }

        /// <summary>
        /// Only non-root bones named here get Write set.
        /// </summary>
        public static readonly HashSet<string> Known = new HashSet<string>
        {
            "CG", "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw", "Tongue",
            "L Cheek","R Cheek", "L Ear", "R Ear", "L Thigh", "L Calf", "L HorseLink", "L Foot",
            "R Thigh", "R Calf", "R HorseLink", "R Foot", "L Clavicle", "L UpperArm",
            "L Forearm", "L Hand", "R Clavicle", "R UpperArm", "R Forearm", "R Hand",
            "Tail", "Tail1", "Tail2", "Tail3",
        };
    }
}
