using UnityEngine;

namespace Hati
{
    /// <summary>Geo - géométrie au sol, bases des joueurs et intérieurs.</summary>
    internal static class Geo
    {
        /// <summary>The vector with y = 0, not normalised.</summary>
        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        internal static float FlatDistance(Vector3 a, Vector3 b) => Flat(a - b).magnitude;

        /// <summary>Inside a player-base effect area, or within margin metres of one.</summary>
        internal static bool InBase(Vector3 p, float margin = 0f)
        {
            return EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, margin) != null;
        }

        /// <summary>Interiors lie far above the world.</summary>
        internal static bool InInterior(Vector3 p) => p.y > 3000f;
    }
}
