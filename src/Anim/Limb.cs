using UnityEngine;

namespace Hati.Anim
{
    // A limb is a three-bone chain + the rig's terminal paw bone (index -1 when
    // there is none).
    internal sealed class Limb { public string Name; public bool Front, Left; public int Index;
        public int A, B, C;            // chain bone indices (-1 = the rig lacks the bone)
        public int D = -1, Clav = -1;  // D: hind paw (-1 = none), Clav: front clavicle
        public float La, Lb, Lc;       // segment lengths at rest
        public V3 HingeRest;           // rest direction of the hinge axis
        public float Bend;              // which way the joint bends: +1 or -1
        public Q FixA, FixB, FixC;     // per-bone correction from the aim basis to the bone's rest rotation
        public V3 RestRoot, RestJoint; // joint world positions at rest
        public V3 RestSole, RestToe;   // ground points under the paw at rest (heel and toe tips)
        public V3 SoleLocal, ToeLocal; // those in the paw's LOCAL frame at rest
        public Q RestPawWr;            // paw's rest world rotation
        public float MetPitch0, LegPitch0; // the REST pitches, recorded at bind
        /// <summary>
        /// Front limbs end at C. Hind limbs carry the extra metatarsal segment and end at D.
        /// </summary>
        public int Paw => Front ? C : D;
        public float Side => Left ? -1f : 1f;
        /// <summary>
        /// This is the straight-leg length. The solver never reaches it, because the joint caps
        /// stop short of 180 degrees.
        /// </summary>
        public float Reach => Front ? La + Lb : La + Lb + Lc;
    }
}
