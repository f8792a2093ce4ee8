// Stand-in for the game's crafting: Recipe, Piece (with its requirements), CraftingStation and
// StationExtension, and Skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // Each quality level above the first asks one station level more.
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The first quality takes the base amount, each upgrade the amount per level times the levels
        // gained so far.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public virtual void Awake() { s_allPieces.Add(this); }
    public virtual void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    public virtual void Awake() { s_allStations.Add(this); }
    public virtual void OnDestroy() { s_allStations.Remove(this); }

    // 1, plus one for each kind of extension of this station standing close enough to it.
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        foreach (StationExtension e in StationExtension.s_all)
        {
            if (!e || !e.m_craftingStation || e.m_craftingStation.m_name != m_name) continue;
            if (Vector3.Distance(e.transform.position, transform.position) > e.m_maxStationDistance) continue;
            kinds.Add(ItemDrop.GetPrefabName(e.gameObject.name));
        }
        return 1 + kinds.Count;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestD = float.MaxValue;
        foreach (CraftingStation s in s_allStations)
        {
            if (!s || s.m_name != name) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d <= s.m_rangeBuild && d < bestD) { bestD = d; best = s; }
        }
        return best;
    }
}

public partial class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> s_all = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public virtual void Awake() { s_all.Add(this); }
    public virtual void OnDestroy() { s_all.Remove(this); }
}

public partial class Skills
{
    /// <summary>
    /// The game's own skill list has more kinds than this enum and numbers them in its own order,
    /// so a skill stored as a number here does not match the game's value for the same skill.
    /// </summary>
    public enum SkillType { None, Unarmed, Swords, Axes, Clubs, Spears, Blocking, Sneak, Run, Jump, All }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float v) ? v : 0f;
}
