using UnityEngine;

namespace Hati
{
    /// <summary>HatiFamily - ce que Hati, Sköll et Mánagarmr partagent.</summary>
    internal static class HatiFamily
    {
        /// <summary>
        /// The players that count for the pack's size, at least 1: with the game's group scaling
        /// the game's own count near the point, with the custom one the living players within
        /// GroupRange, at most GroupMaxPlayers.
        /// </summary>
        internal static int PlayersNear(Vector3 pos)
        {
            if (Cfg.GroupMode.Value == GroupScaling.Game)
                return Mathf.Max(1, Game.instance.GetPlayerDifficulty(pos));
            int n = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p && !p.IsDead() && Vector3.Distance(p.transform.position, pos) <= Cfg.GroupRange.Value)
                    n++;
            }
            return Mathf.Clamp(n, 1, Cfg.GroupMaxPlayers.Value);
        }
    }
}
