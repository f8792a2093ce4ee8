using UnityEngine;

namespace Hati.Anim
{
    /// <summary>
    /// None is the default value, numbered 0.
    /// </summary>
    internal enum WolfAttack { None, BiteL, BiteR, Claws }

    /// <summary>GroundFn - terrain height AND unit surface normal at (x, z).</summary>
    internal delegate bool GroundFn(float x, float z, float yRef, out float h, out V3 n);
}
