// Stand-in for the game's networked object data (ZDOID, ZDO, ZDOMan, ZDOVars) and its string hash extension.
using System.Collections.Generic;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // A hash that is the same on every run and every machine (FNV-1a over the UTF-16 units).
    public static int GetStableHashCode(this string str)
    {
        // Unlike the game's own GetStableHashCode, this hash gives different values, so its hashes
        // don't match the game's prefab or key hashes; a null string hashes like an empty one
        // here, where the game's version throws.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public partial struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
}

// Typed values by key: a string key is hashed, so the string and int forms reach the same value.
public partial class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public bool m_valid = true;

    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    /// <summary>
    /// Values are only stored here. The game's ZDO also raises its data revision on a change, which
    /// marks the object to be sent to other peers.
    /// </summary>
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; }
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

// Holds every ZDO of the world. The host's session owns what it creates.
public partial class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID;
    uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    // The session whose point of view runs now: the host's, or a joined peer's while an RPC is delivered to it.
    public long GetSessionID() => ZNet.instance != null && ZNet.instance.m_viewPeer != null ? ZNet.instance.m_viewPeer.m_uid : m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position) { m_owner = m_sessionID, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // All matching ZDOs are added in one pass; true tells the caller the search is complete.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values)
            if (z.m_prefab == hash) zdos.Add(z);
        // Here index only grows by one. The game's version scans its sectors a few at a time over
        // several calls and returns false until the last one.
        index++;
        return true;
    }
}
