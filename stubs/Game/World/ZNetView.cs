// Stand-in for the game's networked object view (ZNetView): the object's ZDO and its per-object calls,
// delivered in-process like ZRoutedRpc's.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_syncInitialScale;
    [System.NonSerialized] public ZDO m_zdo;
    readonly Dictionary<int, System.Delegate> m_functions = new Dictionary<int, System.Delegate>();

    // A live copy gets its ZDO here, owned by the host, with its prefab hash from its name.
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale.x);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    public void Register(string name, System.Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // To the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        long sender = ZRoutedRpc.instance.m_id;
        // The handler gets the caller's own argument objects, apart from a copied ZPackage. The
        // game serializes RPC arguments into a package and reads them back on the receiving side.
        ZRoutedRpc.Route(targetID, () => { if (this && IsValid()) ZRoutedRpc.Call(f, sender, parameters); });
    }
}
