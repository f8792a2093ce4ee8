// Stand-in for the game's routed calls (ZRoutedRpc): calls are delivered in-process to the registered handlers.
// A call to a joined peer runs in that peer's view: ZNet.m_viewPeer, m_id and Player.m_localPlayer are the peer's
// while the handler runs. A call to everybody runs once, in the host's view, since all share one world.
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    static Player s_hostPlayer;
    readonly Dictionary<int, System.Delegate> m_functions = new Dictionary<int, System.Delegate>();

    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, System.Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public long GetServerPeerID() => ZNet.instance != null ? ZNet.instance.m_sessionID : m_id;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        long sender = m_id;
        Route(targetPeerID, () => Call(f, sender, parameters));
    }

    // Runs deliver in the view of the target: the host for Everybody or the host's id, the peer for a peer's id.
    internal static void Route(long target, System.Action deliver)
    {
        var net = ZNet.instance;
        if (net == null) { deliver(); return; }
        ZNetPeer peer = null;
        if (target != Everybody && target != net.m_sessionID && (peer = net.GetPeer(target)) == null) return;
        ZNetPeer saved = net.m_viewPeer;
        long savedId = instance != null ? instance.m_id : 0L;
        Player savedPlayer = Player.m_localPlayer;
        if (saved == null) s_hostPlayer = savedPlayer;
        net.m_viewPeer = peer;
        if (instance != null) instance.m_id = peer != null ? peer.m_uid : net.m_sessionID;
        if (peer != null)
        {
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
            Player.m_localPlayer = go ? go.GetComponent<Player>() : null;
        }
        else Player.m_localPlayer = s_hostPlayer;
        try { deliver(); }
        finally
        {
            net.m_viewPeer = saved;
            if (instance != null) instance.m_id = savedId;
            Player.m_localPlayer = savedPlayer;
        }
    }

    // Each receiver gets its own copy of a package, as if it came over the wire.
    internal static void Call(System.Delegate f, long sender, object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
    }
}
