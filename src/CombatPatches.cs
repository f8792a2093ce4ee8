using HarmonyLib;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Règles de dégâts des loups : morsure au palier (DamageMult), part de givre ou de feu, renfort
    /// de groupe en mode Custom, Hati entravé par Gleipnir, plafond d'un coup sur un joueur. Les coups
    /// scriptés (SkipScaling) gardent leurs dégâts ; l'Œil de Hati les prive quand même de l'Effroi.
    /// </summary>
    [HarmonyPatch]
    internal static class CombatPatches
    {
        internal static bool SkipScaling;

        // Avant les résistances : multiplicateurs et conversion en givre/feu.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Damage(Character __instance, HitData __0)
        {
            var hit = __0;
            if (hit == null) return;
            if (HatiPlugin.FearHash != 0 && hit.m_statusEffectHash == HatiPlugin.FearHash
                && __instance is Player pl && HatiItems.HasEye(pl))
                hit.m_statusEffectHash = 0;
            if (SkipScaling) return;

            bool custom = Cfg.GroupMode.Value == GroupScaling.Custom;
            Character from = hit.GetAttacker();
            var hc = from ? from.GetComponent<HatiController>() : null;
            var sw = from ? from.GetComponent<ShadowWolf>() : null;
            if (hc || sw)
            {
                float mult = hc ? hc.DamageMult : sw.DamageMult;
                // Le renfort compte pour Hati, Mánagarmr et la meute, pas pour Sköll.
                if (custom && (sw || !hc.Skoll))
                    mult *= 1f + (HatiFamily.PlayersNear(from.transform.position) - 1) * Cfg.GroupDamagePercent.Value / 100f;
                hit.m_damage.Modify(mult);
                float share = hit.m_damage.GetTotalDamage() * Cfg.FrostShare.Value;
                hit.m_damage.Modify(1f - Cfg.FrostShare.Value);
                if (hc ? hc.Fire : sw.Fire) hit.m_damage.m_fire += share;
                else hit.m_damage.m_frost += share;
            }

            var me = __instance.GetComponent<HatiController>();
            if (me)
            {
                float taken = me.Gleipnir ? 1f + Cfg.GleipnirDamageBonus.Value : 1f;
                // HealthPerPlayerPercent : il encaisse comme avec autant de PV en plus par joueur.
                if (custom && !me.Skoll)
                    taken /= 1f + (HatiFamily.PlayersNear(me.transform.position) - 1) * Cfg.GroupHealthPercent.Value / 100f;
                hit.m_damage.Modify(taken);
            }
        }

        // Après résistances et armure : plafond d'un coup du loup ou de sa meute, en part de la vie
        // max du joueur touché.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void ApplyDamage(Character __instance, HitData __0)
        {
            if (SkipScaling || __0 == null || !(__instance is Player)) return;
            Character from = __0.GetAttacker();
            if (!from) return;
            var sw = from.GetComponent<ShadowWolf>();
            var hc = sw ? sw.Master : from.GetComponent<HatiController>();
            if (!hc) return;
            var entry = hc.Skoll ? Cfg.SkollMaxHitByTier : hc.Mana ? Cfg.ManagarmrMaxHitByTier : Cfg.MaxHitByTier;
            float cap = Cfg.TierValue(entry, hc.Tier, 0f) / 100f * __instance.GetMaxHealth();
            float total = __0.m_damage.GetTotalDamage();
            if (cap > 0f && total > cap) __0.m_damage.Modify(cap / total);
        }
    }
}
