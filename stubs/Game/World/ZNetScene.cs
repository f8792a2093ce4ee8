// Stand-in for the game's networked scene (ZNetScene): prefabs by name and hash, live instances by ZDO.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [System.NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [System.NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // One world for all: each instance's ZDO follows its transform.
    private void LateUpdate()
    {
        foreach (var kv in m_instances)
            if (kv.Value)
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
    }

    // Prefabs added to the lists after Awake are found too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var go) && go) return go;
        foreach (var list in new[] { m_prefabs, m_nonNetViewPrefabs })
            foreach (var p in list)
                if (p && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out var nv) && nv ? nv.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        var nv = go ? go.GetComponent<ZNetView>() : null;
        if (nv && nv.GetZDO() != null)
        {
            var zdo = nv.GetZDO();
            nv.m_zdo = null;
            m_instances.Remove(zdo);
            // The ZDO is destroyed whoever owns it. The game's ZNetScene destroys it only when
            // this session is the owner.
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go) Object.Destroy(go);
    }

    public void AddInstance(ZDO zdo, ZNetView nv) => m_instances[zdo] = nv;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    // A ZDO removed from the world takes its instance with it.
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var nv)) return;
        m_instances.Remove(zdo);
        if (nv) Object.Destroy(nv.gameObject);
    }
}
