// Stand-in for the game's network (ZNet, ZNetPeer, ISocket, SyncedList): one process is the server and the
// local player's client at once; joined players are peers standing in the same world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface ISocket
{
    string GetHostName();
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public ISocket m_socket;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

public partial class SyncedList
{
    readonly List<string> m_list = new List<string>();
    public void Add(string s) { if (!Contains(s)) m_list.Add(s); }
    public bool Contains(string s) => m_list.Contains(s);
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "Hati";
    public long m_worldUID = 1;
    public long m_sessionID = 1;
    public bool m_isServer = true;
    public bool m_isDedicated;
    // Network time in seconds; the server advances it each frame by the frame's time.
    public double m_netTime;
    [System.NonSerialized] public ZRoutedRpc m_routedRpc;
    [System.NonSerialized] public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    [System.NonSerialized] public SyncedList m_adminList = new SyncedList();
    // The joined peer whose client receives the RPC being delivered now; null for the host.
    [System.NonSerialized] public ZNetPeer m_viewPeer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ZDOMan(m_sessionID);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.m_id = m_sessionID;
        if (WorldGenerator.instance == null) new WorldGenerator();
    }

    private void Update()
    {
        if (m_isServer) m_netTime += Time.deltaTime;
        foreach (var peer in m_peers)
        {
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
            if (go) peer.m_refPos = go.transform.position;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // A joined peer is no server: while an RPC is delivered to it, the server's view is off.
    public bool IsServer() => m_isServer && m_viewPeer == null;
    public bool IsDedicated() => m_isDedicated;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public bool ListContainsId(SyncedList list, string id) => list.Contains(id);
}
