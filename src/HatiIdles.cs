using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Attentes de chien domestique (se gratter, s'étirer, manger) retirées du prefab quand
    /// Cfg.CleanIdles est actif : le loup garde ses animations, et à l'arrêt il reste debout.
    /// </summary>
    internal static class HatiIdles
    {
        internal static void Apply(GameObject prefab)
        {
            if (!Cfg.CleanIdles.Value || !prefab)
                return;
            var ai = prefab.GetComponent<BaseAI>();
            if (!ai || ai.m_idleAnimations == null || ai.m_idleAnimations.Count == 0)
                return;
            Log.Info($"Attentes de chien retirées de {prefab.name} : {string.Join(", ", ai.m_idleAnimations)}.");
            ai.m_idleAnimations.Clear();
        }
    }
}
