/*
 * Creates the mod's custom items at startup by cloning base-game items through Jotunn, tinting
 * them, rendering their icons and recording each one in a shared prefab table that the loot and
 * consume code reads later. Register makes the standalone items first, so the pelt exists when it
 * then calls RegisterArmor. RegisterArmor builds the nine-tier armor set from a tier table: each
 * tier picks a crafting station, a metal and a model from the loaded prefabs, and falls back to
 * the previous tier's choices when one is missing. Metal counts are adjusted once the game's
 * recipes are registered. Per-frame hooks send two consumables to the nearest active Hati, refresh
 * the set bonus and its tooltip by day or night, and drive the eye light.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Hati;

/// <summary>
/// Objets de Hati : des objets Jotunn qui clonent un objet vanilla (trophées,
/// pelleteries, consommables, capes), plus un jeu d'armure en 9 paliers.
/// </summary>
internal static class HatiItems
{
    // ---------------------------------------------------------------
    // Jeu d'armure de Hati
    //
    // 9 tiers. Les pièces portent le set "HatiArmor", dont le bonus est
    // recalculé selon le jour et la nuit (cf. UpdateSetBonus).
    // ---------------------------------------------------------------

    internal const int ArmorTiers = 9;
    internal const string SetName = "HatiArmor";
    /// <summary>
    /// Stable hash of the set status effect's name; it stays 0 until SetEffect first runs, and
    /// UpdateSetBonus does nothing while it is 0.
    /// </summary>
    internal static int SetHash;
    // Cache des préfabs d'objets chargés, construit au premier usage.
    private static Dictionary<string, ItemDrop> _itemsByName;
    /// <summary>
    /// A null value means the scan has not run yet; ScanItems fills this field and the name map
    /// together, then never rescans.
    /// </summary>
    private static ItemDrop[] _allItems;
    // Noms des prefabs que produit une recette active.
    private static HashSet<string> _craftable;

    /// <summary>
    /// These prefab names are the keys of the Prefabs table and the item names used in recipes and
    /// loot drops, so renaming one changes all of those at once.
    /// </summary>
    internal const string Trophy = "TrophyHati";
    internal const string Pelt = "HatiPelt";
    internal const string Gleipnir = "HatiGleipnir";
    internal const string Sunstone = "HatiSolarsteinn";
    internal const string Eye = "HatiEye";
    internal const string Cape = "CapeHati";
    internal const string SkollTrophy = "TrophySkoll";
    internal const string SkollPelt = "SkollPelt";
    internal const string SkollCape = "CapeSkoll";
    internal const string ManaTrophy = "TrophyManagarmr";

    /// <summary>
    /// Holds every item Clone created successfully, keyed by prefab name. ResolveItem treats a name
    /// found here as existing, and Drop and SetEffect fetch prefabs from it, so an item whose clone
    /// failed is never dropped.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new();

    /// <summary>Nom du prefab de l'ancienne pelleterie d'un tier (0 à 8).</summary>
    internal static string OldPeltOf(int tier) => "HatiPelt_T" + Mathf.Clamp(tier, 0, 8);

    /// <summary>
    /// One entry per tier, by index. An empty model array means no model is named, so T7 and T8
    /// take the best craftable base-game piece or the previous tier's model. A null or empty key
    /// array skips the keyword search.
    /// </summary>
    private sealed class TierDef
    {
        public string[] Helmet, Chest, Legs;      // modèles vanilla d'origine
        public string[] Metal, MetalKeys;          // matériau : noms exacts + mots-clés
        public int MetalH, MetalC, MetalL;         // quantités par pièce
        public int MetalPerLevel;
        public string[] Station, StationKeys;
        public int StationLevel;                   // niveau de l'établi choisi
        public int Armor;                          // valeur d'armure
        public Color Tint;                         // teinte
    }

    // Recettes de chaque pièce créée, pour recaler la quantité de métal une
    // fois les recettes vanilla chargées.
    private sealed class PieceRecipes
    {
        /// <summary>
        /// Slot is 0 for the helmet, 1 for the chest and 2 for the legs, matching the slotNames
        /// order used in RegisterArmor.
        /// </summary>
        public int Tier, Slot;
        public string Visual;                       // pièce vanilla d'origine
        public string Metal;                        // matériau résolu
        public int FallbackMetal;                   // quantité de métal par défaut
        public CustomItem Item;                    // pièce de Hati créée pour ce modèle
        public CustomRecipe FromPrevious;          // amélioration depuis le tier précédent
    }

    /// <summary>
    /// Filled by RegisterArmor, one entry per armor piece created, and walked by MatchVanillaMetal
    /// after the game's recipes are registered.
    /// </summary>
    private static readonly List<PieceRecipes> _pieceRecipes = new();

    /// <summary>
    /// A fresh array is built on each call, so RegisterArmor works on its own copy of the tier
    /// table.
    /// </summary>
    private static TierDef[] Defs() => new[]
    {
        // T0 : cuir.
        new TierDef { Helmet = A("HelmetLeather"), Chest = A("ArmorLeatherChest"), Legs = A("ArmorLeatherLegs"),
            Metal = A("Flint"), MetalH = 6, MetalC = 8, MetalL = 7, MetalPerLevel = 3,
            Station = A("piece_workbench"), StationLevel = 2, Armor = 5, Tint = new Color(0.42f, 0.42f, 0.5f) },
        // T1 : bronze.
        new TierDef { Helmet = A("HelmetBronze"), Chest = A("ArmorBronzeChest"), Legs = A("ArmorBronzeLegs"),
            Metal = A("Bronze"), MetalH = 6, MetalC = 8, MetalL = 7, MetalPerLevel = 3,
            Station = A("forge"), StationLevel = 1, Armor = 11, Tint = new Color(0.45f, 0.46f, 0.56f) },
        // T2 : fer.
        new TierDef { Helmet = A("HelmetIron"), Chest = A("ArmorIronChest"), Legs = A("ArmorIronLegs"),
            Metal = A("Iron"), MetalH = 15, MetalC = 20, MetalL = 18, MetalPerLevel = 5,
            Station = A("forge"), StationLevel = 2, Armor = 17, Tint = new Color(0.47f, 0.48f, 0.6f) },
        // T3 : argent.
        new TierDef { Helmet = A("HelmetDrake"), Chest = A("ArmorWolfChest"), Legs = A("ArmorWolfLegs"),
            Metal = A("Silver"), MetalH = 15, MetalC = 20, MetalL = 18, MetalPerLevel = 5,
            Station = A("forge"), StationLevel = 3, Armor = 23, Tint = new Color(0.50f, 0.52f, 0.64f) },
        // T4 : métal noir.
        new TierDef { Helmet = A("HelmetPadded"), Chest = A("ArmorPaddedCuirass"), Legs = A("ArmorPaddedGreaves"),
            Metal = A("BlackMetal"), MetalH = 12, MetalC = 16, MetalL = 14, MetalPerLevel = 4,
            Station = A("forge"), StationLevel = 4, Armor = 29, Tint = new Color(0.46f, 0.47f, 0.6f) },
        // T5 : carapace.
        new TierDef { Helmet = A("HelmetCarapace"), Chest = A("ArmorCarapaceChest"), Legs = A("ArmorCarapaceLegs"),
            Metal = A("Carapace"), MetalH = 15, MetalC = 20, MetalL = 18, MetalPerLevel = 5,
            Station = A("blackforge"), StationLevel = 1, Armor = 35, Tint = new Color(0.50f, 0.50f, 0.62f) },
        // T6 : flamétal (« FlametalNew » ou « Flametal », les deux noms essayés).
        new TierDef { Helmet = A("HelmetFlametal"), Chest = A("ArmorFlametalChest"), Legs = A("ArmorFlametalLegs"),
            Metal = A("FlametalNew", "Flametal"), MetalKeys = A("flametal"), MetalH = 12, MetalC = 16, MetalL = 14, MetalPerLevel = 4,
            Station = A("blackforge"), StationLevel = 2, Armor = 41, Tint = new Color(0.45f, 0.42f, 0.50f) },
        // T7 : bloodgold, modèles et établi cherchés par mot-clé.
        new TierDef { Helmet = A(), Chest = A(), Legs = A(),
            Metal = A("Bloodgold", "BloodGold", "Gold"), MetalKeys = A("bloodgold"), MetalH = 12, MetalC = 16, MetalL = 14, MetalPerLevel = 4,
            Station = A(), StationKeys = A("foundry"), StationLevel = 1, Armor = 47, Tint = new Color(0.48f, 0.50f, 0.62f) },
        // T8 : bloodgold toujours, plus de métal.
        new TierDef { Helmet = A(), Chest = A(), Legs = A(),
            Metal = A("Bloodgold", "BloodGold", "Gold"), MetalKeys = A("bloodgold"), MetalH = 16, MetalC = 20, MetalL = 18, MetalPerLevel = 5,
            Station = A(), StationKeys = A("foundry"), StationLevel = 2, Armor = 50, Tint = new Color(0.32f, 0.30f, 0.38f) },
    };

    /// <summary>
    /// Turns a list of names into an array; A() yields an empty array, which the resolvers read as
    /// "nothing named".
    /// </summary>
    private static string[] A(params string[] s) => s;

    // Prefabs d'objets chargés (hors scène), sondés une seule fois.
    private static void ScanItems()
    {
        // The scan is costly and its result does not change once assets are loaded, so it runs
        // only once.
        if (_allItems != null) return;
        // Objects whose scene is not valid are assets, not instances placed in a world, so only
        // item prefabs are kept. Entries without shared item data are dropped so later lookups can
        // read it without null checks.
        _allItems = Resources.FindObjectsOfTypeAll<ItemDrop>()
            .Where(i => i && i.m_itemData?.m_shared != null && !i.gameObject.scene.IsValid())
            .ToArray();
        // Case-insensitive map; when two prefabs share a name, the first one found is kept.
        _itemsByName = new Dictionary<string, ItemDrop>(StringComparer.OrdinalIgnoreCase);
        foreach (ItemDrop i in _allItems)
            if (!_itemsByName.ContainsKey(i.gameObject.name))
                _itemsByName[i.gameObject.name] = i;
    }

    /// <summary>
    /// Résout un ingrédient/modèle vanilla : essaie les noms exacts, puis un
    /// mot-clé dans le nom du prefab ou le nom d'affichage.
    /// </summary>
    private static string ResolveItem(string[] names, string[] keys)
    {
        ScanItems();
        // Exact names are tried in the order listed: for T6 "FlametalNew" wins over "Flametal"
        // when both exist. A name counts as found if it is one of this mod's clones, a scanned
        // item, or any prefab Jotunn knows.
        foreach (string n in names ?? Array.Empty<string>())
            if (Prefabs.ContainsKey(n) || _itemsByName.ContainsKey(n)
                || PrefabManager.Instance.GetPrefab(n)) return n;
        // Keyword fallback: a substring match against the lowercased prefab name or display token,
        // so keys must be written in lowercase. The first non-ammo match in scan order is
        // returned.
        foreach (string k in keys ?? Array.Empty<string>())
        {
            ItemDrop e = _allItems.FirstOrDefault(i =>
                !IsAmmo(i) && (i.gameObject.name.ToLowerInvariant().Contains(k)
                            || (i.m_itemData.m_shared.m_name ?? "").ToLowerInvariant().Contains(k)));
            if (e) return e.gameObject.name;
        }
        // Null tells the caller to fall back, for example to the previous tier's metal or model.
        return null;
    }

    // Les munitions sont écartées de la recherche par mot-clé.
    private static bool IsAmmo(ItemDrop i)
    {
        // Item types are checked first; the name checks then filter projectiles whose type is not
        // an ammo type.
        ItemDrop.ItemData.ItemType t = i.m_itemData.m_shared.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return true;
        string n = i.gameObject.name.ToLowerInvariant();
        return n.Contains("ammo") || n.Contains("catapult") || n.Contains("arrow") || n.Contains("bolt") || n.Contains("missile");
    }

    /// <summary>
    /// Résout un établi parmi les prefabs chargés.
    /// maxLevel = 1 + nombre d'extensions distinctes de cet établi.
    /// </summary>
    private static string ResolveStation(string[] names, string[] keys, out int maxLevel)
    {
        // Stays 0 when no station is found; RegisterArmor then replaces it with the previous
        // tier's value.
        maxLevel = 0;
        // Only station prefabs are considered, not stations built in the loaded world.
        var stations = Resources.FindObjectsOfTypeAll<CraftingStation>().Where(s => s && !s.gameObject.scene.IsValid()).ToArray();
        CraftingStation st = null;
        foreach (string n in names ?? Array.Empty<string>())
        {
            // Exact names are compared case-sensitively, unlike the lowercased keyword search
            // below.
            st = stations.FirstOrDefault(s => s.gameObject.name == n);
            if (st) break;
        }
        if (!st)
        {
            foreach (string k in keys ?? Array.Empty<string>())
            {
                st = stations.FirstOrDefault(s => s.gameObject.name.ToLowerInvariant().Contains(k)
                                                  || (s.m_name ?? "").ToLowerInvariant().Contains(k));
                if (st) break;
            }
        }
        if (!st) return null;
        // Each distinct extension prefab that points at this station adds one level. Example: a
        // station with six distinct extensions gives maxLevel 1 + 6 = 7.
        int extCount = Resources.FindObjectsOfTypeAll<StationExtension>()
            .Where(e => e && !e.gameObject.scene.IsValid() && e.m_craftingStation
                        && e.m_craftingStation.gameObject.name == st.gameObject.name)
            .Select(e => e.gameObject.name).Distinct().Count();
        maxLevel = 1 + extCount;
        return st.gameObject.name;
    }

    // Les objets que produit une recette active, calculés une fois.
    private static bool Craftable(ItemDrop i)
    {
        // Built once from every enabled recipe that produces an item, then reused by each later
        // call.
        _craftable ??= new HashSet<string>(Resources.FindObjectsOfTypeAll<Recipe>()
            .Where(r => r && r.m_enabled && r.m_item)
            .Select(r => r.m_item.gameObject.name));
        // When no recipe was found at all, every item counts as craftable, so BestVanilla still
        // has candidates.
        return _craftable.Count == 0 || _craftable.Contains(i.gameObject.name);
    }

    // Pour un tier sans modèle connu, on prend la pièce vanilla fabricable
    // la plus armée de ce type.
    private static string BestVanilla(ItemDrop.ItemData.ItemType type)
    {
        ScanItems();
        // Candidates are craftable, are not this mod's pieces and have no "crown" in their display
        // token. Chest and leg pieces must also have a movement penalty, which limits them to
        // heavier armor. The highest base armor wins, and null comes back if none qualifies.
        return _allItems.Where(i => i.m_itemData.m_shared.m_itemType == type && Craftable(i)
            && !i.gameObject.name.StartsWith("Hati") && !i.gameObject.name.Contains("Hati")
            && !(i.m_itemData.m_shared.m_name ?? "").ToLowerInvariant().Contains("crown")
            && (type == ItemDrop.ItemData.ItemType.Helmet || i.m_itemData.m_shared.m_movementModifier < 0f))
          .OrderByDescending(i => i.m_itemData.m_shared.m_armor)
          .Select(i => i.gameObject.name).FirstOrDefault();
    }

    /// <summary>Vrai si le prefab appartient à l'armure de Hati.</summary>
    internal static bool IsHatiArmor(string prefabName) => prefabName != null
        && (prefabName.StartsWith("HatiHelm_T") || prefabName.StartsWith("HatiChest_T") || prefabName.StartsWith("HatiLegs_T"));

    /// <summary>
    /// Builds the whole armor set tier by tier. The prev* locals carry the last tier's station,
    /// level, metal and models forward, so a tier that cannot resolve something reuses what the
    /// tier before it used.
    /// </summary>
    internal static void RegisterArmor()
    {
        TierDef[] tiers = Defs();
        var prevVisual = new string[3];
        string prevMetal = "Iron";
        string prevStation = "forge";
        int prevLevel = 1;
        // Only used if T0's station cannot be found, since no earlier tier exists to fall back on.
        int prevMaxLevel = 7;
        // Pelt counts per slot, in the helm, chest, legs order.
        int[] fur = ParseFur();
        var slotNames = new[] { "helm", "chest", "legs" };
        // Pièce du tier précédent, par emplacement.
        var prevPiece = new string[3];

        // Anciennes pelleteries par tier, échangeables contre une Pelleterie de Hati.
        for (int t = 0; t < ArmorTiers; t++)
        {
            // Fraction of the way through the tiers: T0 gives 0, T4 gives 4/8 = 0.5 and T8 gives
            // 1, so the old pelts darken evenly from grey toward a deep blue.
            float k = t / (float)(ArmorTiers - 1);
            Color c = Color.Lerp(new Color(0.34f, 0.32f, 0.36f), new Color(0.16f, 0.17f, 0.26f), k);
            // Each legacy tier pelt gets its own workbench recipe that turns one of them into one
            // current Hati pelt. The recover flag is off.
            Name(Clone(OldPeltOf(t), "WolfPelt", null, c, 1.1f), $"$item_hati_pelt_t{t}", "$item_hati_pelt_tier_desc");
            ItemManager.Instance.AddRecipe(new CustomRecipe(
                new RecipeConfig
                {
                    Name = $"Recipe_HatiPelt_from_T{t}", Item = Pelt, Amount = 1,
                    CraftingStation = "piece_workbench", MinStationLevel = 1,
                    Requirements = new[] { new RequirementConfig(OldPeltOf(t), 1, 0, false) },
                }));
        }

        for (int t = 0; t < ArmorTiers; t++)
        {
            TierDef d = tiers[t];
            // tMax is the station's highest level, from ResolveStation.
            string station = ResolveStation(d.Station, d.StationKeys, out int tMax);
            if (station == null)
            {
                station = prevStation;
                tMax = prevMaxLevel;
                Log.Warn($"Armure T{t} : station introuvable, repli sur {station}.");
            }
            // Trois niveaux sous le maximum de l'établi, sans passer sous le
            // niveau du tier précédent sur le même établi.
            int level = Mathf.Clamp(d.StationLevel, 1, Mathf.Max(1, tMax - 3));
            // Keeps station levels from going down between consecutive tiers on the same station,
            // so a higher tier never needs a lower bench than the one before it.
            if (station == prevStation && level < prevLevel && t > 0) level = prevLevel;
            // Falls back to the previous tier's metal, starting from "Iron" if T0's flint cannot
            // be found.
            string metal = ResolveItem(d.Metal, d.MetalKeys) ?? prevMetal;
            // Only T7 and T8, whose model arrays are empty, search for the best craftable
            // base-game piece. Any other miss reuses the previous tier's model for that slot,
            // which may itself be null.
            var curPiece = new[]
            {
                ResolveItem(d.Helmet, null) ?? (t >= 7 ? BestVanilla(ItemDrop.ItemData.ItemType.Helmet) : null) ?? prevVisual[0],
                ResolveItem(d.Chest, null)  ?? (t >= 7 ? BestVanilla(ItemDrop.ItemData.ItemType.Chest)  : null) ?? prevVisual[1],
                ResolveItem(d.Legs, null)   ?? (t >= 7 ? BestVanilla(ItemDrop.ItemData.ItemType.Legs)   : null) ?? prevVisual[2],
            };
            int[] metalQty = { d.MetalH, d.MetalC, d.MetalL };

            for (int s = 0; s < 3; s++)
            {
                // A slot with no model is skipped, and prevPiece keeps the last piece made in that
                // slot. The next tier's upgrade recipe then starts from that older piece.
                if (string.IsNullOrEmpty(curPiece[s]))
                {
                    Log.Warn($"Armure T{t} : pas de modèle pour {slotNames[s]}.");
                    continue;
                }
                // Gives names such as "HatiHelm_T3", matching the prefixes IsHatiArmor tests.
                string name = $"Hati{Capital(slotNames[s])}_T{t}";

                // Recette : Pelleterie de Hati + métal du tier.
                var cfg = new ItemConfig
                {
                    Name = $"$item_hati_{slotNames[s]}_t{t}", Description = "$item_hati_" + slotNames[s] + "_desc",
                    CraftingStation = station, MinStationLevel = level, Amount = 1,
                    Requirements = new[]
                    {
                        new RequirementConfig(Pelt, fur[s], 1, true),
                        new RequirementConfig(metal, metalQty[s], d.MetalPerLevel, true),
                    },
                };

                CustomItem ci = Clone(name, curPiece[s], cfg, d.Tint);
                // Clone already logged why it failed; the slot is left out of the set and out of
                // the metal adjustment.
                if (ci == null) continue;
                ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;

                Name(ci, $"$item_hati_{slotNames[s]}_t{t}", "$item_hati_" + slotNames[s] + "_desc");
                // Quality levels are the station levels left from the chosen level up to tMax,
                // capped at 4. Example: level 2 on a station with tMax 7 gives 7 - 2 + 1 = 6,
                // which is capped to 4.
                int qmax = Mathf.Clamp(tMax - level + 1, 1, 4);
                sh.m_maxQuality = qmax;
                // L'armure monte avec la qualité (6 au total au-delà du premier niveau).
                sh.m_armor = qmax > 1 ? d.Armor : d.Armor + 3;
                sh.m_armorPerLevel = qmax > 1 ? 6f / (qmax - 1) : 0f;
                // Aucun malus de déplacement ni effet d'équipement hérité.
                sh.m_movementModifier = 0f;
                sh.m_equipStatusEffect = null;
                sh.m_setName = SetName;
                sh.m_setSize = 3;
                // Every piece shares one status effect instance, and a full set is three pieces.
                sh.m_setStatusEffect = SetEffect();
                // Pas de modificateurs de dégâts hérités du modèle d'origine.
                sh.m_damageModifiers = new List<HitData.DamageModPair>();
                // Matériau d'armure teinté aux couleurs du tier.
                if (sh.m_armorMaterial) sh.m_armorMaterial = TintedMaterial(sh.m_armorMaterial, d.Tint);

                // FallbackMetal is the tier table's amount; MatchVanillaMetal uses it when the
                // model has no base-game recipe to copy from.
                var pr = new PieceRecipes { Tier = t, Slot = s, Visual = curPiece[s], Metal = metal,
                                            FallbackMetal = metalQty[s], Item = ci };
                // Amélioration depuis la pièce du tier précédent : pièce + métal.
                if (prevPiece[s] is string pv)
                {
                    var rec = new RecipeConfig
                    {
                        Name = $"Recipe_{name}_from_T{t - 1}", Item = name, Amount = 1,
                        CraftingStation = station, MinStationLevel = level,
                        Requirements = new[]
                        {
                            new RequirementConfig(pv, 1, 0, false),
                            new RequirementConfig(metal, metalQty[s], d.MetalPerLevel, true),
                            new RequirementConfig(Pelt, 0, 1, true),
                        },
                    };
                    pr.FromPrevious = new CustomRecipe(rec);
                    ItemManager.Instance.AddRecipe(pr.FromPrevious);
                }
                _pieceRecipes.Add(pr);
                // Later tiers in this slot upgrade from this piece.
                prevPiece[s] = name;
            }
            // The armor range in this log line is always Armor to Armor + 6, even when a single
            // quality level gives the flat midpoint.
            Log.Info($"Armure de Hati T{t} : {d.Armor}–{d.Armor + 6} par pièce, {Mathf.Clamp(tMax - level + 1, 1, 4)} niveaux, {station} niv. {level} (max {tMax}), " +
                     $"fourrures {fur[0]}/{fur[1]}/{fur[2]} ou pièce T{Mathf.Max(0, t - 1)}, {metal} (+{d.MetalPerLevel}/niv.), " +
                     $"modèles {string.Join("/", curPiece.Select(v => v ?? "-"))}.");
            // Carried forward so the next tier can reuse these models when its own cannot be
            // resolved.
            prevVisual = curPiece;
            prevMetal = metal;
            prevStation = station;
            prevLevel = level;
            prevMaxLevel = tMax;
        }
        // Quantité de métal recalée sur la recette vanilla du modèle, une fois
        // les recettes chargées.
        ItemManager.OnItemsRegistered -= MatchVanillaMetal;
        ItemManager.OnItemsRegistered += MatchVanillaMetal;
    }

    /// <summary>Pelleteries par pièce, lues dans la config (« 4,6,5 »).</summary>
    private static int[] ParseFur()
    {
        // A missing or malformed entry keeps its default. Example: "8,x" gives 8, 6, 5, and "0"
        // becomes 1 because values are clamped to 1–50. Entries after the third are ignored.
        string[] p = (Cfg.ArmorPelts.Value ?? "").Split(',');
        var def = new[] { 4, 6, 5 };
        for (int i = 0; i < 3 && i < p.Length; i++)
            if (int.TryParse(p[i].Trim(), out int v)) def[i] = Mathf.Clamp(v, 1, 50);
        return def;
    }

    /// <summary>
    /// Reprend la quantité de métal de la recette vanilla de chaque modèle :
    /// le même matériau si présent, sinon un matériau non téléportable, sinon
    /// l'ingrédient le plus abondant.
    /// </summary>
    private static void MatchVanillaMetal()
    {
        // Without the object database there are no recipes to read, and the tier table amounts
        // stay as they are.
        if (!ObjectDB.instance) return;
        var lines = new List<string>();
        foreach (PieceRecipes pr in _pieceRecipes)
        {
            // The first recipe that produces the piece's model and has ingredients is taken as its
            // base-game recipe.
            Recipe vanilla = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item
                && r.m_item.gameObject.name == pr.Visual && r.m_resources != null && r.m_resources.Length != 0);
            // "table" in the log means the tier table amount was kept.
            int amount = pr.FallbackMetal;
            string source = "table";
            if (vanilla)
            {
                Piece.Requirement[] reqs = vanilla.m_resources.Where(r => r != null && r.m_resItem && r.m_amount > 0).ToArray();
                Piece.Requirement same = reqs.FirstOrDefault(r => r.m_resItem.gameObject.name == pr.Metal);
                Piece.Requirement heavy = reqs.FirstOrDefault(r => !r.m_resItem.m_itemData.m_shared.m_teleportable);
                Piece.Requirement most = reqs.OrderByDescending(r => r.m_amount).FirstOrDefault();
                // Priority: the tier's own metal, then the first ingredient that cannot be
                // teleported, then the most plentiful one. Example: a model whose recipe holds
                // Iron ×20 and LeatherScraps ×3, applied to the iron tier, takes 20.
                Piece.Requirement pick = same ?? heavy ?? most;
                if (pick != null)
                {
                    amount = pick.m_amount;
                    source = $"{pick.m_resItem.gameObject.name} ×{pick.m_amount} de {pr.Visual}";
                }
            }
            // Sets the new amount in both the crafting recipe and the upgrade recipe, but only on
            // the entry for the resolved metal; other ingredients are left alone.
            SetAmount(pr.Item?.Recipe?.Recipe, pr.Metal, amount);
            // Null for first-slot pieces, and SetAmount returns early for it.
            SetAmount(pr.FromPrevious?.Recipe, pr.Metal, amount);
            lines.Add($"T{pr.Tier}/{pr.Slot}: {pr.Metal} ×{amount} ({source})");
        }
        if (lines.Count > 0)
            Log.Info("Armure de Hati, métal par pièce : " + string.Join(" ; ", lines));
    }

    private static void SetAmount(Recipe r, string item, int amount)
    {
        // Skips recipes Jotunn has not built or that have no ingredient list.
        if (!r || r.m_resources == null) return;
        foreach (Piece.Requirement req in r.m_resources)
            if (req != null && req.m_resItem && req.m_resItem.gameObject.name == item)
                req.m_amount = amount;
    }

    /// <summary>
    /// Retire de l'inventaire un nombre d'exemplaires d'un ingrédient,
    /// les objets non équipés et de plus faible qualité d'abord.
    /// </summary>
    internal static void ConsumeArmorIngredient(Player p, ItemDrop resItem, int amount)
    {
        Inventory inv = p.GetInventory();
        string name = resItem.m_itemData.m_shared.m_name;
        // Items match by display token, not by prefab. Items not equipped are taken first, then
        // the lowest quality. Each matching inventory entry counts as one toward the amount and is
        // removed whole.
        foreach (ItemDrop.ItemData it in inv.GetAllItems()
                     .Where(i => i.m_shared.m_name == name)
                     .OrderBy(i => i.m_equipped ? 1 : 0)
                     .ThenBy(i => i.m_quality)
                     .Take(amount)
                     .ToList())
        {
            // An equipped item is unequipped before removal so the player does not keep its
            // effects.
            if (it.m_equipped) p.UnequipItem(it, false);
            inv.RemoveItem(it);
        }
    }

    /// <summary>
    /// Capitalises the first letter only; an empty string would throw, but the slot names passed in
    /// are never empty.
    /// </summary>
    private static string Capital(string s) => char.ToUpperInvariant(s[0]) + s.Substring(1);

    // Matériau teinté : copie du matériau d'origine, couleur multipliée.
    private static Material TintedMaterial(Material m, Color tint)
    {
        // A new material copied from the original, so the shared source material stays as it was.
        var mat = new Material(m);
        mat.name = m.name + "_hati";
        // Shaders name their main colour differently; each property the shader has is multiplied
        // by the tint, and the others are skipped.
        foreach (string p in new[] { "_Color", "_MainColor", "_BaseColor" })
            if (mat.HasProperty(p)) mat.SetColor(p, mat.GetColor(p) * tint);
        return mat;
    }

    /// <summary>
    /// Effet de set de l'armure de Hati, créé une seule fois et partagé par
    /// toutes les pièces.
    /// </summary>
    private static SE_Stats SetEffect()
    {
        // Created lazily on the first armor piece and then returned as is, so the registration and
        // the HatiStep.Register call happen only once.
        if (_setSe) return _setSe;
        _setSe = ScriptableObject.CreateInstance<SE_Stats>();
        _setSe.name = "SE_HatiSet";
        _setSe.m_name = "$hati_set_se";
        _setSe.m_tooltip = "$hati_set_se_tip";
        // Uses the Hati pelt's icon when that clone exists; Register creates the pelt before the
        // armor, so it is normally in the table.
        _setSe.m_icon = Prefabs.TryGetValue(Pelt, out GameObject pelt) && pelt ? pelt.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_setSe, false));
        // The hash lets the per-frame code find the player's live copy of this effect.
        SetHash = _setSe.name.GetStableHashCode();
        HatiStep.Register();
        return _setSe;
    }

    private static SE_Stats _setSe;

    /// <summary>
    /// Bonus courant du set : vitesse et régénération d'endurance selon le
    /// jour ou la nuit ; met aussi à jour le tooltip.
    /// </summary>
    internal static void UpdateSetBonus(Player p)
    {
        // Nothing happens before the set effect exists or without a player.
        if (!p || SetHash == 0) return;
        // The player's status effect manager holds the live copy, which is the one whose values
        // are changed.
        var live = p.GetSEMan()?.GetStatusEffect(SetHash) as SE_Stats;
        // The tooltip is refreshed before the live check, so the template's text stays current
        // even when the set is not worn.
        UpdateSetTooltip(live);
        if (!live) return;
        bool n = Clock.IsNight;
        // The config stores percentages: a night value of 10 gives a speed modifier of 0.10.
        live.m_speedModifier = (n ? Cfg.SetSpeedNight.Value : Cfg.SetSpeedDay.Value) / 100f;
        // Stamina regeneration gets a boost only at night. Example: a config value of 25 gives a
        // multiplier of 1.25; by day it is reset to 1.
        live.m_staminaRegenMultiplier = n ? 1f + Cfg.SetStaminaRegenNight.Value / 100f : 1f;
    }

    // Le tooltip n'est reconstruit qu'au changement de réglage, de langue ou
    // d'effet actif.
    private static string _tipSig;
    /// <summary>
    /// The live effect that last received the tooltip; a new instance after re-equipping forces a
    /// rebuild.
    /// </summary>
    private static StatusEffect _tipSe;

    private static void UpdateSetTooltip(StatusEffect live)
    {
        if (!_setSe || Localization.instance == null) return;
        // Every value the text depends on is folded into one string, so any config or language
        // change shows up as a different signature.
        string sig = $"{Cfg.StepEnabled.Value}|{Cfg.StepKey.Value}|{Cfg.StepKeyAlt.Value}|{Cfg.StepDistance.Value}|{Cfg.StepStamina.Value}"
            + $"|{Cfg.StepCooldownDay.Value}|{Cfg.StepCooldownNight.Value}|{Cfg.SetSpeedDay.Value}|{Cfg.SetSpeedNight.Value}|{Cfg.SetStaminaRegenNight.Value}"
            + $"|{Localization.instance.GetSelectedLanguage()}";
        if (sig == _tipSig && live == _tipSe) return;
        _tipSig = sig; _tipSe = live;
        string tip = Localization.instance.Localize("$hati_set_se_tip",
            new[] { Cfg.SetSpeedDay.Value.ToString("0.#"), Cfg.SetSpeedNight.Value.ToString("0.#"), Cfg.SetStaminaRegenNight.Value.ToString("0.#") });
        // When the step ability is on, its line is placed above the bonus line, with key names,
        // distance, stamina cost and both cooldowns.
        if (Cfg.StepEnabled.Value) tip = Localization.instance.Localize("$hati_set_se_tip_step",
            new[] { StepKeyName(), Cfg.StepDistance.Value.ToString("0.#"), Cfg.StepStamina.Value.ToString("0"), Cfg.StepCooldownDay.Value.ToString("0"), Cfg.StepCooldownNight.Value.ToString("0") }) + "\n" + tip;
        _setSe.m_tooltip = tip;
        // The template and the live copy both get the text, since the copy does not follow later
        // changes to the template.
        if (live) live.m_tooltip = tip;
    }

    private static string StepKeyName()
    {
        // Only French gets French key names; every other language gets the English ones.
        bool fr = Localization.instance.GetSelectedLanguage() == "French";
        // Keys with a readable name are spelled out; any other key uses its enum name.
        string Name(KeyCode k) => k switch
        {
            KeyCode.LeftAlt => fr ? "Alt gauche" : "Left Alt",
            KeyCode.RightAlt => fr ? "Alt droite" : "Right Alt",
            KeyCode.Mouse3 => fr ? "bouton latéral de la souris" : "mouse side button",
            KeyCode.Mouse4 => fr ? "second bouton latéral" : "second side button",
            _ => k.ToString(),
        };
        var main = Cfg.StepKey.Value;
        var alt = Cfg.StepKeyAlt.Value;
        // Example: no main key with Mouse3 as the alternate shows only the alternate's name; with
        // neither set, it shows a "no key" text.
        if (main == KeyCode.None) return alt != KeyCode.None ? Name(alt) : (fr ? "aucune touche" : "no key");
        return alt != KeyCode.None ? Name(main) + (fr ? " ou " : " or ") + Name(alt) : Name(main);
    }

    // Pelleteries laissées par Hati.
    internal static void DropPelts(int tier, int amount, Vector3 pos) => Drop(Pelt, amount, pos);

    // ---------------------------------------------------------------

    internal static void Register()
    {
        // Trophée de Hati, cloné du trophée de loup.
        Name(Clone(Trophy, "TrophyWolf", null, new Color(0.30f, 0.30f, 0.36f), 1.3f), "$item_hati_trophy", "$item_hati_trophy_desc");

        // Pelleterie de Hati : butin du boss, ingrédient de l'armure.
        Name(Clone(Pelt, "WolfPelt", null, new Color(0.22f, 0.22f, 0.27f), 1.1f), "$item_hati_pelt", "$item_hati_pelt_desc");

        // Les deux consommables utilisés sur Hati (cf. TryUse).
        var gl = Clone(Gleipnir, "LinenThread", Recipe("$item_hati_gleipnir", "$item_hati_gleipnir_desc",
            Cfg.GleipnirRecipe, Cfg.GleipnirStation, 1), new Color(1.25f, 1.05f, 0.6f));
        // Display names are set after cloning, and the item is made a consumable so using it goes
        // through HandleConsume.
        if (gl != null) { Name(gl, "$item_hati_gleipnir", "$item_hati_gleipnir_desc");
            ItemDrop.ItemData.SharedData sh = gl.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // The glow light sits on the prefab, so every dropped or placed copy carries it.
            sh.m_maxStackSize = 5; sh.m_weight = 1f; Glow(gl.ItemPrefab, new Color(1f, 0.85f, 0.45f), 2.5f, 0.6f); }
        var sn = Clone(Sunstone, "Crystal", Recipe("$item_hati_sunstone", "$item_hati_sunstone_desc",
            Cfg.SunstoneRecipe, Cfg.SunstoneStation, 1), new Color(1.3f, 0.95f, 0.5f), 0.9f);
        if (sn != null) { Name(sn, "$item_hati_sunstone", "$item_hati_sunstone_desc");
            ItemDrop.ItemData.SharedData sh = sn.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Sunstones stack to 10, against 5 for Gleipnir.
            sh.m_maxStackSize = 10; sh.m_weight = 0.5f; Glow(sn.ItemPrefab, new Color(1f, 0.78f, 0.4f), 4f, 1.2f); }

        // Consommable de repérage : statut temporaire avec message de début.
        var eyeSe = ScriptableObject.CreateInstance<SE_Stats>();
        eyeSe.name = "SE_HatiEye";
        eyeSe.m_name = "$hati_eye_se";
        eyeSe.m_tooltip = "$hati_eye_se_tip";
        // Duration in seconds, read from config once at registration.
        eyeSe.m_ttl = Cfg.EyeSeconds.Value;
        eyeSe.m_category = "hati_eye";
        eyeSe.m_startMessageType = MessageHud.MessageType.TopLeft;
        eyeSe.m_startMessage = "$hati_eye_start";
        // UpdateEyeLight and HasEye look the effect up by this hash; it is set even if the eye
        // clone below fails.
        EyeHash = eyeSe.name.GetStableHashCode();
        var eye = Clone(Eye, "MeadFrostResist", Recipe("$item_hati_eye", "$item_hati_eye_desc",
            Cfg.EyeRecipe, Cfg.EyeStation, Mathf.Max(1, Cfg.EyeAmount.Value)), new Color(1.2f, 0.25f, 0.18f));
        if (eye != null)
        {
            Name(eye, "$item_hati_eye", "$item_hati_eye_desc");
            // Drinking the eye applies this effect in the usual way; it is not one of the two
            // items HandleConsume intercepts.
            eye.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = eyeSe;
            eyeSe.m_icon = Icon(eye);
        }
        // The effect is registered whether or not the eye item was created.
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(eyeSe, false));

        // Cape de Hati : bonus à la compétence de discrétion.
        var capeSe = ScriptableObject.CreateInstance<SE_Stats>();
        capeSe.name = "SE_HatiCape";
        capeSe.m_name = "$hati_cape_se";
        capeSe.m_tooltip = "$hati_cape_se_tip";
        // While the cape is worn, the sneak skill is raised by the configured number of levels.
        capeSe.m_skillLevel = Skills.SkillType.Sneak;
        capeSe.m_skillLevelModifier = Cfg.CapeSneak.Value;
        var cape = Clone(Cape, "CapeWolf", Recipe("$item_hati_cape", "$item_hati_cape_desc", Cfg.CapeRecipe, Cfg.CapeStation, 1),
            new Color(0.32f, 0.31f, 0.36f));
        if (cape != null)
        {
            Name(cape, "$item_hati_cape", "$item_hati_cape_desc");
            cape.ItemDrop.m_itemData.m_shared.m_equipStatusEffect = capeSe;
            capeSe.m_icon = Icon(cape);
        }
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(capeSe, false));

        // Objets de Skoll : trophée, pelleterie et cape résistante au feu.
        var jaw = Clone(SkollTrophy, "TrophyWolf", null, new Color(0.36f, 0.22f, 0.15f), 1.4f);
        if (jaw != null)
        {
            Name(jaw, "$item_skoll_trophy", "$item_skoll_trophy_desc");
            Glow(jaw.ItemPrefab, new Color(1f, 0.5f, 0.15f), 2f, 0.7f);
        }
        Name(Clone(SkollPelt, "WolfPelt", null, new Color(0.32f, 0.20f, 0.15f), 1.1f), "$item_skoll_pelt", "$item_skoll_pelt_desc");
        // The Skoll cape uses its own recipe from config but the same station setting as the Hati
        // cape.
        var skollCape = Clone(SkollCape, "CapeWolf", Recipe("$item_skoll_cape", "$item_skoll_cape_desc",
            Cfg.SkollCapeRecipe, Cfg.CapeStation, 1), new Color(0.45f, 0.27f, 0.18f));
        if (skollCape != null)
        {
            Name(skollCape, "$item_skoll_cape", "$item_skoll_cape_desc");
            ItemDrop.ItemData.SharedData ss = skollCape.ItemDrop.m_itemData.m_shared;
            // Replaces the copied damage modifiers with a single fire resistance.
            ss.m_damageModifiers = new List<HitData.DamageModPair> {
                new() { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant } };
        }

        var mane = Clone(ManaTrophy, "TrophyWolf", null, new Color(0.34f, 0.30f, 0.42f), 1.75f);
        if (mane != null)
        {
            Name(mane, "$item_mana_trophy", "$item_mana_trophy_desc");
            Glow(mane.ItemPrefab, new Color(0.85f, 0.7f, 1f), 2.5f, 0.9f);
        }

        // Register clones ten items of its own, so 10/10 here means none failed.
        Log.Info($"Objets de Hati : {Prefabs.Count}/10 créés.");
        // A failure in the armor set is logged and does not undo the items already created.
        try { RegisterArmor(); } catch (Exception e) { Log.Error("Armure de Hati impossible : " + e); }
        Log.Info($"Objets de Hati, armure comprise : {Prefabs.Count} créés.");
    }

    /// <summary>Crée un objet Jotunn qui clone un objet vanilla, teinté et mis à l'échelle.</summary>
    private static CustomItem Clone(string name, string baseName, ItemConfig cfg, Color tint, float scale = 1f)
    {
        try
        {
            // Without the base prefab nothing is created, and callers get null.
            if (!PrefabManager.Instance.GetPrefab(baseName))
            {
                Log.Warn($"Objet vanilla '{baseName}' introuvable : {name} n'est pas créé.");
                return null;
            }
            var ci = cfg != null ? new CustomItem(name, baseName, cfg) : new CustomItem(name, baseName);
            // A clone without a prefab or an item component is treated as failed and is never
            // added to the item manager.
            if (ci.ItemPrefab == null || ci.ItemDrop == null) return null;
            Paint.Tint(ci.ItemPrefab, tint);

            // The scale changes the prefab's transform, so the icon rendered next shows the
            // resized item.
            if (!Mathf.Approximately(scale, 1f))
                ci.ItemPrefab.transform.localScale *= scale;

            Sprite icon = Render(ci.ItemPrefab);
            // If the icon cannot be rendered, the icons copied from the base item are kept.
            if (icon) ci.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(ci);
            // Recorded only after a successful add, so the table holds only items that are in the
            // game.
            Prefabs[name] = ci.ItemPrefab;
            return ci;
        }
        catch (Exception e) { Log.Error($"Création de {name} impossible : {e.GetBaseException().Message}"); return null; }
    }

    private static void Name(CustomItem ci, string name, string desc)
    {
        // Accepts null so the result of a failed Clone can be passed straight in.
        if (ci == null) return;
        ItemDrop.ItemData.SharedData s = ci.ItemDrop.m_itemData.m_shared;
        s.m_name = name; s.m_description = desc;
    }

    private static Sprite Icon(CustomItem ci) => ci?.ItemDrop.m_itemData.GetIcon();

    private static ItemConfig Recipe(string name, string desc, ConfigEntry<string> recipe, ConfigEntry<string> station, int amount)
    {
        var reqs = new List<RequirementConfig>();
        // Each parsed entry gives an item, an amount and a recover flag. Quantities do not scale
        // with quality, and the station always needs level 1.
        foreach (var (item, q, recover) in Cfg.ParseRecipe(recipe.Value))
            reqs.Add(new RequirementConfig(item, q, recover, true));
        // The item is still registered with an empty requirement list.
        if (reqs.Count == 0) Log.Warn($"Recette vide pour {name} : l'objet ne sera pas fabricable.");
        return new ItemConfig
        {
            Name = name, Description = desc,
            CraftingStation = station.Value, MinStationLevel = 1, Amount = amount,
            Requirements = reqs.ToArray(),
        };
    }

    private static Sprite Render(GameObject prefab)
    {
        // Renders the prefab from an isometric angle to make the inventory icon.
        try { return RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation); }
        catch (Exception e) { Log.Warn($"Icône de {prefab.name} non rendue : {e.GetBaseException().Message}"); return null; }
    }

    private static void Glow(GameObject prefab, Color color, float range, float intensity)
    {
        // The light is a child of the prefab, placed 0.25 m above its pivot, without shadows.
        var lightObj = new GameObject("Hati_Glow");
        lightObj.transform.SetParent(prefab.transform, false);
        lightObj.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        var light = lightObj.AddComponent<Light>();
        light.type = LightType.Point; light.color = color; light.range = range;
        light.intensity = intensity; light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Type d'objet de Hati : 1 = Gleipnir, 2 = Sunstone, 0 = autre.
    /// </summary>
    private static int KindOf(ItemDrop.ItemData item)
    {
        // Null items are not Hati items, so vanilla handling goes on.
        if (item == null) return 0;
        // The drop prefab name is checked, then the display token, so an item whose prefab link is
        // unset is still recognised.
        string n = item.m_dropPrefab ? item.m_dropPrefab.name : null;
        if (n == Gleipnir || item.m_shared.m_name == "$item_hati_gleipnir") return 1;
        if (n == Sunstone || item.m_shared.m_name == "$item_hati_sunstone") return 2;
        return 0;
    }

    private static bool TryUse(Player p, int kind)
    {
        // The Gleipnir and the Sunstone each use their own range from config.
        float range = kind == 1 ? Cfg.GleipnirRange.Value : Cfg.SunstoneRange.Value;
        // Hati actif le plus proche dans la portée.
        HatiController target = null;
        // Starting the best distance at the range means a Hati exactly at the range can still be
        // picked, and the nearest one wins.
        float best = range;
        foreach (HatiController h in HatiController.All)
            if (h && h.Active && h.Zdo != null)
            {
                float d = Vector3.Distance(h.transform.position, p.transform.position);
                if (d <= best) { best = d; target = h; }
            }
        if (!target)
        {
            p.Message(MessageHud.MessageType.Center, kind == 1 ? "$hati_gleipnir_none" : "$hati_sunstone_none");
            return false;
        }
        if (kind == 1)
        {
            // Each Hati can be bound only once.
            if (target.BindUsed)
            { p.Message(MessageHud.MessageType.Center, "$hati_gleipnir_used"); return false; }
            // The Gleipnir works only after Hati's health fraction has dropped below the
            // configured threshold.
            if (target.HealthFraction >= Cfg.GleipnirHealth.Value)
            { p.Message(MessageHud.MessageType.Center, "$hati_gleipnir_strong"); return false; }
            target.RequestBind(1);
            // Effect 4 plays two metres above the bound Hati.
            HatiFx.SendFx(4, target.transform.position + Vector3.up * 2f, 1f);
            p.Message(MessageHud.MessageType.Center, "$hati_gleipnir_ok");
            return true;
        }
        // The Sunstone works only during this Hati's eclipse, and only while it is not already
        // revealed.
        if (!target.Eclipse)
        { p.Message(MessageHud.MessageType.Center, "$hati_sunstone_eclipse"); return false; }
        if (target.Revealed)
        { p.Message(MessageHud.MessageType.Center, "$hati_sunstone_active"); return false; }
        target.RequestBind(2);
        // Effect 3 plays above the player, not above Hati.
        HatiFx.SendFx(3, p.transform.position + Vector3.up * 2f, 1f);
        p.Message(MessageHud.MessageType.Center, "$hati_sunstone_ok");
        // True only here and in the Gleipnir branch, which is what lets HandleConsume remove one
        // item.
        return true;
    }

    /// <summary>
    /// Consommation d'un objet de Hati : l'objet est utilisé sur le Hati le
    /// plus proche au lieu de l'effet vanilla. Vrai si l'objet est de Hati.
    /// </summary>
    internal static bool HandleConsume(Player p, Inventory inv, ItemDrop.ItemData item)
    {
        int kind = KindOf(item);
        if (kind == 0) return false;
        // Only the local player's use is acted on. One item is taken only when the use succeeds; a
        // failed use shows its message and keeps the item.
        if (p == Player.m_localPlayer && TryUse(p, kind))
            (inv ?? p.GetInventory())?.RemoveOneItem(item);
        // True for any Hati item, even if unused or used by another player, so the base game never
        // applies its own consume effect.
        return true; // l'effet vanilla de l'objet ne s'exécute pas
    }

    // ---------------------------------------------------------------
    // Œil de Hati : une lumière suit le joueur, la nuit ou en intérieur,
    // tant que le statut « SE_HatiEye » court.
    // ---------------------------------------------------------------

    internal static int EyeHash; // SE_HatiEye
    /// <summary>
    /// One light is kept across frames and reused while it stays parented to the current player.
    /// </summary>
    private static Light _eyeLight;

    internal static bool HasEye(Player p)
    {
        if (!p || EyeHash == 0) return false;
        SEMan sem = p.GetSEMan();
        // False when there is no player, when the effect hash is not set yet, or when the player
        // has no status effect manager.
        return sem != null && sem.HaveStatusEffect(EyeHash);
    }

    internal static void UpdateEyeLight(Player p)
    {
        // The light is turned off, not destroyed, when the effect has ended or the player is
        // outdoors by day.
        if (!p || !HasEye(p) || (!Clock.IsNight && !p.InInterior()))
        { if (_eyeLight) _eyeLight.enabled = false; return; }
        // A light missing or parented to another player object, for example after a respawn, is
        // destroyed and rebuilt on the current player.
        if (!_eyeLight || _eyeLight.transform.parent != p.transform)
        {
            if (_eyeLight) Object.Destroy(_eyeLight.gameObject);
            var g = new GameObject("Hati_EyeLight");
            g.transform.SetParent(p.transform, false);
            // Placed 2.2 m up and 0.4 m forward of the player's pivot, with a 22 m range.
            g.transform.localPosition = new Vector3(0f, 2.2f, 0.4f);
            _eyeLight = g.AddComponent<Light>();
            _eyeLight.type = LightType.Point; _eyeLight.shadows = LightShadows.None;
            _eyeLight.color = new Color(0.72f, 0.82f, 1f); _eyeLight.range = 22f;
        }
        _eyeLight.enabled = true;
        // Intensity swings between 1.02 and 1.18, one cycle every 2π/1.3 ≈ 4.8 seconds.
        _eyeLight.intensity = 1.1f + Mathf.Sin(Time.time * 1.3f) * 0.08f; // légère pulsation
    }

    // ---------------------------------------------------------------
    // Butin des autres boss.
    // ---------------------------------------------------------------

    internal static void DropSkoll(Vector3 pos)
    {
        // The integer form of Random.Range excludes its maximum, so this drops 3 to 5 pelts.
        Drop(SkollPelt, Random.Range(3, 6), pos);
    }

    // Bonus de Managarmr : quantités fixes des objets de Hati et de Skoll.
    internal static void DropManagarmrBonus(Vector3 pos, int tier)
    {
        // Fixed amounts, no randomness.
        Drop(SkollPelt, 4, pos);
        Drop(Pelt, 6, pos);
        Drop(Sunstone, 3, pos);
        Drop(Gleipnir, 1, pos);
        Drop(Eye, 3, pos);
    }

    private static void Drop(string name, int amount, Vector3 pos)
    {
        // Skips items whose clone failed or that were never made, and amounts of zero or less.
        if (!Prefabs.TryGetValue(name, out GameObject prefab) || !prefab || amount <= 0) return;
        try
        {
            // A random point within 2.5 m, 1.5 m up and turned to a random yaw, so several drops
            // do not land stacked on each other.
            Vector2 r = Random.insideUnitCircle * 2.5f;
            var go = Object.Instantiate(prefab, pos + new Vector3(r.x, 1.5f, r.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var item = go.GetComponent<ItemDrop>();
            // One stack is spawned, capped at the item's maximum stack size: 6 pelts with a
            // maximum of 50 give one stack of 6.
            if (item) item.SetStack(Mathf.Min(amount, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)));
            var rb = go.GetComponent<Rigidbody>();
            // An instant upward push of 5 with the same outward offset, so the loot pops up and
            // away from the drop point.
            if (rb) rb.AddForce(new Vector3(r.x, 5f, r.y), ForceMode.VelocityChange);
        }
        catch (Exception e) { Log.Warn($"Butin {name} non lâché : {e.GetBaseException().Message}"); }
    }
}
