namespace Hati.Anim
{
    /// <summary>
    /// What LeapOverlay reads each tick, set by the host like WolfInput.
    /// </summary>
    internal sealed class LeapInput
    {
        public float Dt;
        public float RootScale = 1f;

        /// <summary>
        /// The move being played (1 pounce, 2 breath, 5 dash); T is its time and Wind its wind-up.
        /// </summary>
        public int Move;
        public float T, Wind;

        public V3 RootPos;
        public Q RootRot = Q.Identity;
        public GroundFn Ground;

        public bool HasLook;
        public V3 LookAt;

        // Only the first TargetCount entries of Targets are read.
        public int TargetCount;
        public V3[] Targets;
    }
}
