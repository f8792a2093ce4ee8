// Stand-in for the game's terrain and world (WorldGenerator, Heightmap, ZoneSystem with its global keys, Floating's
// liquid level): gentle hills above the water, biomes in rings around the world's centre.
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    // Ground height at (x, z); settable (e.g. flat ground: (x, z) => 40f).
    public System.Func<float, float, float> m_height = (x, z) => 40f + 3f * Mathf.Sin(x / 80f) * Mathf.Cos(z / 90f);
    // Width of each biome ring, from the centre outwards.
    public float m_ringWidth = 1000f;

    // The engine's ground (rays, casts) is this terrain.
    public WorldGenerator()
    {
        instance = this;
        Physics.GroundHeight = GetHeight;
    }

    public float GetHeight(float x, float z) => m_height(x, z);

    // Meadows at the centre, then one ring per biome; past the Mistlands, the Ashlands to the south and the Deep North.
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        int ring = (int)(new Vector2(p.x, p.z).magnitude / m_ringWidth);
        switch (ring)
        {
            case 0: return Heightmap.Biome.Meadows;
            case 1: return Heightmap.Biome.BlackForest;
            case 2: return Heightmap.Biome.Swamp;
            case 3: return Heightmap.Biome.Mountain;
            case 4: return Heightmap.Biome.Plains;
            case 5: return Heightmap.Biome.Mistlands;
            default: return p.z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        }
    }
}

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128 }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    // Zones within this many zones of a player are loaded.
    public int m_activeArea = 2;
    [System.NonSerialized] public HashSet<string> m_globalKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    public bool IsZoneLoaded(Vector3 p)
    {
        var centres = new List<Vector3>();
        if (Player.m_localPlayer) centres.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance) foreach (var peer in ZNet.instance.GetPeers()) centres.Add(peer.m_refPos);
        foreach (var c in centres)
            if (Mathf.Abs(Mathf.Floor(p.x / m_zoneSize) - Mathf.Floor(c.x / m_zoneSize)) <= m_activeArea
                && Mathf.Abs(Mathf.Floor(p.z / m_zoneSize) - Mathf.Floor(c.z / m_zoneSize)) <= m_activeArea)
                return true;
        return false;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
}

public enum LiquidType { Water, Tar, All = 10 }

public partial class Floating : MonoBehaviour
{
    // The only liquid is the sea, at the water level.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
        => ZoneSystem.instance && type != LiquidType.Tar ? ZoneSystem.instance.m_waterLevel : -10000f;
}
