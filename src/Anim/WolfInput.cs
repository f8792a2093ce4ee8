/*
 * Collects wolf animation inputs into one mutable object of public fields, with no logic of its
 * own.
 */
namespace Hati.Anim
{
    internal sealed class WolfInput
    {
        public float Dt, Time;

        public V3 RootPos;
        /// <summary>
        /// Starts as the identity rotation, and scale starts at 1, so a new instance describes an
        /// untransformed root.
        /// </summary>
        public Q RootRot = Q.Identity;
        public float RootScale = 1f;
        public bool Grounded = true, Swimming;
        public bool Shadow;

        public bool HasLook;
        public V3 LookAt;
        public float Alert;

        public WolfAttack Attack;
        public float AttackTime;
        public bool Stagger;
        public float StaggerTime;
        public bool Hit;
        public V3 HitDir;
        /// <summary>
        /// Defaults to 1, while most other numeric fields start at zero.
        /// </summary>
        public float HitForce = 1f;

        public int Move;
        public float MoveTime, MoveWind;

        public float HowlW, WindW;
        public float HowlT;
        public GroundFn Ground;
    }
}
