using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hati
{
    /// <summary>
    /// Le souffle de Hati : les feux à portée s'éteignent, et la torche tenue aussi. Un feu construit
    /// par un joueur reste éteint jusqu'à ce qu'on le rallume à la main ; les autres reprennent seuls
    /// après WildFireSeconds. L'état tient dans le ZDO du feu, donc tous les pairs le voient.
    /// </summary>
    internal static class FireSnuff
    {
        /// <summary>Échéance (Time.time) du verrou des torches, lue par TorchUi.</summary>
        internal static float TorchLockUntil;

        // Marque du feu éteint : ByHand pour un feu de joueur qui attend la main, sinon l'heure réseau
        // (ms) où le feu sauvage reprend. 0 ou une heure passée : le feu brûle comme le jeu le veut.
        private const string SnuffedKey = "hati_snuffed";
        private const long ByHand = -1L;

        private static readonly List<Piece> _pieces = new List<Piece>();

        /// <summary>Tourne sur chaque pair qui reçoit le hurlement.</summary>
        internal static void SnuffAround(Vector3 pos, float radius)
        {
            int snuffed = 0;
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(pos, radius, _pieces);
            foreach (Piece piece in _pieces)
            {
                Fireplace fire = piece ? piece.GetComponent<Fireplace>() : null;
                if (fire && Snuff(fire, piece))
                {
                    snuffed++;
                }
            }
            if (snuffed > 0)
            {
                Log.Info($"Souffle de Hati : {snuffed} feu(x) éteint(s).");
            }

            // La torche : seulement celle du joueur local, à portée, sans l'Œil de Hati.
            Player p = Player.m_localPlayer;
            if (!p || Vector3.Distance(p.transform.position, pos) > radius || HatiItems.HasEye(p))
            {
                return;
            }
            bool lost = false;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (item.m_equipped && item.m_dropPrefab && Cfg.IsLightItem(item.m_dropPrefab.name))
                {
                    p.UnequipItem(item, false);
                    lost = true;
                }
            }
            if (!lost)
            {
                return;
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$hati_torch_out");
            TorchUi.StartLock(p);
        }

        // Seul le propriétaire du ZDO écrit la marque ; les autres pairs la reçoivent par la synchronisation.
        private static bool Snuff(Fireplace fire, Piece piece)
        {
            ZNetView nview = fire.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner() || !fire.IsBurning())
            {
                return false;
            }
            nview.GetZDO().Set(SnuffedKey, piece.IsPlacedByPlayer()
                ? ByHand
                : Clock.NowMs + (long)(Cfg.WildFireSeconds.Value * 1000f));
            return true;
        }

        private static long Mark(Fireplace fire)
        {
            ZNetView nview = fire.GetComponent<ZNetView>();
            return nview && nview.IsValid() ? nview.GetZDO().GetLong(SnuffedKey, 0L) : 0L;
        }

        /// <summary>Le feu est-il tenu éteint par le souffle ?</summary>
        internal static bool Snuffed(Fireplace fire)
        {
            long mark = Mark(fire);
            return mark == ByHand || mark > Clock.NowMs;
        }

        /// <summary>Feu de joueur éteint, qui attend d'être rallumé à la main.</summary>
        internal static bool WaitsForHand(Fireplace fire)
        {
            return Mark(fire) == ByHand;
        }

        internal static void Relight(Fireplace fire)
        {
            ZNetView nview = fire.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid())
            {
                return;
            }
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            nview.GetZDO().Set(SnuffedKey, 0L);
        }
    }

    // Le feu éteint par le souffle ne brûle plus, son combustible reste ; on le rallume à la main (touche Utiliser).
    [HarmonyPatch]
    internal static class FireSnuffPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "IsBurning")]
        private static void IsBurning(Fireplace __instance, ref bool __result)
        {
            if (__result && FireSnuff.Snuffed(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void GetHoverText(Fireplace __instance, ref string __result)
        {
            if (FireSnuff.WaitsForHand(__instance))
            {
                __result = Localization.instance.Localize("$hati_snuffed_hover\n$hati_relight_hint");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static bool Interact(Fireplace __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || !FireSnuff.WaitsForHand(__instance))
            {
                return true;
            }
            FireSnuff.Relight(__instance);
            if (user == Player.m_localPlayer)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$hati_relit");
            }
            __result = true;
            return false;
        }
    }

    // Une torche verrouillée ne s'équipe pas : le joueur voit le temps qu'il reste.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class TorchEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !TorchUi.IsLockedItem(item))
            {
                return true;
            }
            // Arrondi au-dessus : 0,2 s restantes s'affichent 1 s.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                Localization.instance.Localize("$hati_torch_wait") + $" ({Mathf.CeilToInt(TorchUi.Remaining)} s)");
            __result = false;
            return false;
        }
    }

    // À chaque mise à jour de la grille, les cases des torches portent la croix tant que le verrou tient.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class TorchGridPatch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            Inventory inv = __instance.GetInventory();
            if (inv == null)
            {
                return;
            }
            // Toutes les cases passent : une torche déplacée laisse sa croix à masquer derrière elle.
            foreach (InventoryGrid.Element e in __instance.m_elements)
            {
                TorchUi.Mark(e.m_go, e.m_icon, TorchUi.IsLockedItem(inv.GetItemAt(e.m_pos.x, e.m_pos.y)));
            }
        }
    }
}
