using System.Collections.Generic;
using HarmonyLib;

namespace Hati
{
    /// <summary>
    /// Gleipnir et le Sólarsteinn : leur consommation passe par HatiItems.HandleConsume, et
    /// l'effet vanilla ne s'exécute pas ; les autres objets se consomment comme avant.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class ConsumePatch
    {
        private static bool Prefix(Player __instance, Inventory __0, ItemDrop.ItemData __1, ref bool __result)
        {
            if (!HatiItems.HandleConsume(__instance, __0, __1)) return true;
            // La consommation vanilla n'a pas eu lieu : l'objet n'est retiré que par HandleConsume.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Amélioration de l'armure de Hati : la pièce du tier précédent demandée par la recette est
    /// prise par HatiItems.ConsumeArmorIngredient (non équipée et de plus faible qualité d'abord,
    /// une pièce portée est retirée de l'équipement) ; le reste de la recette suit le jeu.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class ArmorResourcesPatch
    {
        private static void Prefix(Player __instance, ref Piece.Requirement[] __0, int __1, int __3)
        {
            // Seule la recette en cours de fabrication d'une pièce de Hati est concernée.
            Recipe craft = InventoryGui.instance ? InventoryGui.instance.m_craftRecipe : null;
            if (__0 == null || !craft || !craft.m_item || !HatiItems.IsHatiArmor(craft.m_item.gameObject.name)) return;
            var rest = new List<Piece.Requirement>();
            foreach (Piece.Requirement req in __0)
            {
                if (req != null && req.m_resItem && HatiItems.IsHatiArmor(req.m_resItem.gameObject.name))
                    HatiItems.ConsumeArmorIngredient(__instance, req.m_resItem, req.GetAmount(__1) * __3);
                else
                    rest.Add(req);
            }
            __0 = rest.ToArray();
        }
    }
}
