using System.Collections.Generic;
using UnityEngine;
using Hati.Anim;

namespace Hati
{
    /// <summary>
    /// Bond, repli et souffle refaits (Cfg.NewLeaps) : <see cref="LeapOverlay"/> sur le squelette
    /// du loup, par-dessus la pose de l'image. Les os écrits sont notés dans les listes de
    /// HatiLook, qui les remet en place à l'image suivante.
    /// </summary>
    internal sealed class HatiLeapDriver
    {
        /// <summary>Indexed like the rig arrays, as in HatiAnimDriver.</summary>
        private readonly Transform[] _bones;
        private readonly Transform _root;
        private readonly WolfRig _rig;
        private readonly LeapOverlay _leap;
        private readonly LeapInput _in = new LeapInput();

        private HatiLeapDriver(Transform[] bones, WolfRig rig)
        {
            _bones = bones;
            // BuildRig refuses an Animator without a parent, so _root is set at creation.
            _root = bones[0].parent;
            _rig = rig;
            _leap = new LeapOverlay(rig);
            _in.Ground = HatiAnimDriver.GroundQuery;
        }

        internal bool Breathing => _leap.Breathing;

        /// <summary>Direction du souffle, dans le monde.</summary>
        internal Vector3 BreathDir => new Vector3(_leap.BreathDirWorld.x, _leap.BreathDirWorld.y, _leap.BreathDirWorld.z);

        /// <summary>Point entre les lèvres, dans le monde.</summary>
        internal Vector3 Mouth => new Vector3(_leap.MouthWorld.x, _leap.MouthWorld.y, _leap.MouthWorld.z);

        // null si le squelette ne convient pas : les anciennes poses restent.
        internal static HatiLeapDriver TryCreate(GameObject go)
        {
            Transform[] bones;
            WolfRig rig = HatiAnimDriver.BuildRig(go, out bones);
            return rig == null ? null : new HatiLeapDriver(bones, rig);
        }

        internal void Apply(int move, float t, float wind, Vector3? lookAt, List<Vector3> targets,
                            List<(Transform, Quaternion)> saved, List<(Transform, Vector3)> savedPos)
        {
            float dt = Time.deltaTime;
            // A zero delta, such as while paused, leaves the bones as they are.
            if (!_root || dt <= 0f)
                return;
            WolfRig rig = _rig;
            // The overlay composes on the pose the bones hold now: the Animator's, with the
            // earlier poses of this frame.
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (!b) continue;
                Vector3 bp = b.localPosition;
                Quaternion br = b.localRotation;
                rig.Lp[i] = new V3(bp.x, bp.y, bp.z);
                rig.Lr[i] = new Q(br.x, br.y, br.z, br.w);
            }
            LeapInput input = _in;
            input.Dt = dt;
            input.Move = move;
            input.T = t;
            input.Wind = wind;
            Vector3 p = _root.position;
            Quaternion q = _root.rotation;
            input.RootPos = new V3(p.x, p.y, p.z);
            input.RootRot = new Q(q.x, q.y, q.z, q.w);
            input.RootScale = Mathf.Max(0.01f, _root.lossyScale.x);
            input.HasLook = lookAt.HasValue;
            if (lookAt.HasValue) input.LookAt = new V3(lookAt.Value.x, lookAt.Value.y, lookAt.Value.z);
            int n = targets != null ? targets.Count : 0;
            if (input.Targets == null || input.Targets.Length < n) input.Targets = new V3[n];
            for (int i = 0; i < n; i++) input.Targets[i] = new V3(targets[i].x, targets[i].y, targets[i].z);
            input.TargetCount = n;

            _leap.Apply(input);
            // Once the overlay has faded out, the bones keep their pose.
            if (!_leap.Active)
                return;
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform b = _bones[i];
                if (!rig.Write[i] || !b) continue;
                saved.Add((b, b.localRotation));
                savedPos.Add((b, b.localPosition));
                Q lr = rig.Lr[i];
                V3 lp = rig.Lp[i];
                b.localRotation = new Quaternion(lr.x, lr.y, lr.z, lr.w);
                b.localPosition = new Vector3(lp.x, lp.y, lp.z);
            }
        }
    }
}
