using System.Linq;
using UnityEngine;

namespace Hati
{
    /// <summary>Paint - teinte d'un objet et de ses enfants.</summary>
    internal static class Paint
    {
        /// <summary>
        /// Each non-particle renderer gets tinted copies of its materials (HatiLook.Tinted), so the
        /// original materials stay as they are.
        /// </summary>
        internal static void Tint(GameObject go, Color tint)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is ParticleSystemRenderer))
                    r.sharedMaterials = r.sharedMaterials.Select(m => HatiLook.Tinted(m, tint)).ToArray();
            }
        }
    }
}
