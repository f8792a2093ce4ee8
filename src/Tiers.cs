/*
 * Works out the hati's tier, from 0 to Max, from how many boss defeat keys are set and from the
 * highest biome reached. Boss keys come from the config when it is set; otherwise they are found
 * once by scanning the ZNetScene prefabs and cached. Current applies the manual Override first,
 * then the boss count, then the optional biome bump. The per-tier stats read from config, with a
 * fixed default per stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hati;

// Rang des hatis selon les boss abattus (clés de défaite, boss d'autres mods inclus) et le plus haut biome atteint. 9 niveaux, de 0 à 8.
internal static class Tiers
{
    public const int Max = 8;

    private static List<string> _bossKeys;
    // Clés de défaite des boss : celles de la config, sinon celles des boss du ZNetScene, triées par PV.
    public static List<string> BossKeys
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Cfg.BossKeys.Value))
            {
                // The config string is split again on every access and is not cached; blank
                // entries are dropped.
                return Cfg.BossKeys.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            }
            // Only a non-empty cache is reused, so an empty result is rescanned on the next
            // access.
            if (_bossKeys != null && _bossKeys.Count > 0)
            {
                return _bossKeys;
            }
            _bossKeys = new List<string>();
            if (!ZNetScene.instance)
            {
                return _bossKeys;
            }
            List<KeyValuePair<string, float>> found = new List<KeyValuePair<string, float>>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Prefabs named with the mod's own prefix are skipped so they never count as
                // bosses.
                if (!prefab || prefab.name.StartsWith("Hati"))
                {
                    continue;
                }
                Character c = prefab.GetComponent<Character>();
                // Keeps only the first prefab seen for each defeat key, with that prefab's health.
                if (c && c.m_boss && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && !found.Any(f => f.Key == c.m_defeatSetGlobalKey))
                {
                    found.Add(new KeyValuePair<string, float>(c.m_defeatSetGlobalKey, c.m_health));
                }
            }
            _bossKeys = found.OrderBy(f => f.Value).Select(f => f.Key).ToList();
            Log.Info("Boss détectés (PV) : " + string.Join(", ", found.OrderBy(f => f.Value).Select(f => $"{f.Key} {f.Value:0}")));
            return _bossKeys;
        }
    }

    public static int BossTier()
    {
        if (!ZoneSystem.instance)
        {
            return 0;
        }
        // Only the number of set keys matters, not their order: with 10 keys of which 9 are set,
        // the tier is capped to 8.
        return Math.Min(Max, BossKeys.Count(k => ZoneSystem.instance.GetGlobalKey(k)));
    }

    // Rang d'un biome dans la progression (-1 s'il est inconnu).
    public static int BiomeTier(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return 0;
            case Heightmap.Biome.BlackForest: return 1;
            case Heightmap.Biome.Swamp: return 2;
            case Heightmap.Biome.Mountain: return 3;
            case Heightmap.Biome.Plains: return 4;
            case Heightmap.Biome.Mistlands: return 5;
            case Heightmap.Biome.AshLands: return 6;
            case Heightmap.Biome.DeepNorth: return 7;
            default: return -1;
        }
    }

    // Tier effectif porté par le hati.
    public static int Current(int maxBiomeTier)
    {
        // Any value of 0 or more bypasses bosses and biomes; the default of -1 turns this off.
        if (Override >= 0)
        {
            return Math.Min(Override, Max);
        }
        int boss = BossTier();
        // The biome can raise the tier by at most one above the boss tier. With boss 2 and
        // maxBiomeTier 5, Math.Min(4, 3) gives 3, and Math.Max(2, 3) gives 3. An unknown biome
        // (-1) leaves the boss tier as it is.
        int fromBiome = Cfg.BiomeRaisesTier.Value
            ? Math.Max(boss, Math.Min(maxBiomeTier - 1, boss + 1))
            : boss;
        return Math.Max(0, Math.Min(fromBiome, Max));
    }

    // Tous les paliers viennent de la config.
    public static float Health(int tier) { return Cfg.TierValue(Cfg.TierHealth, tier, 900f); }
    public static float Bite(int tier) { return Cfg.TierValue(Cfg.TierBite, tier, 35f); }
    /// <summary>
    /// The configured value is truncated toward zero, so 2.9 gives 2 wolves.
    /// </summary>
    public static int PackCount(int tier) { return (int)Cfg.TierValue(Cfg.TierPackCount, tier, 2f); }
    public static float PackHealth(int tier) { return Cfg.TierValue(Cfg.TierPackHealth, tier, 120f); }

    public static int Override = -1;
}
