// Stand-in for the game's ZRoutedRpc (not the game): calls addressed to a player (peer id) or to everybody,
// routed through the host. A call whose target is this side (or everybody) runs here at once; the rest
// travels as a "RoutedRPC" package over the peers' ZRpc. A call aimed at a ZDO goes to its ZNetView.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    public Action<long> m_onNewPeer;

    private readonly bool m_server;
    private long m_id;
    private long m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Handler> m_functions = new Dictionary<int, Handler>();

    private sealed class Handler
    {
        public Delegate Call;
        public Type[] Args;
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public ZPackage Serialize()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
            return pkg;
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        // Here the first ZRoutedRpc built stays the instance, and later ones leave it alone. The
        // game's constructor sets instance to each new one.
        if (instance == null) instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    private void Add(string name, Delegate f, params Type[] args)
        => m_functions[name.GetStableHashCode()] = new Handler { Call = f, Args = args };

    // With no target the call goes to the host.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        data.m_parameters.SetPos(0);
        // In the game a call aimed at a ZDO keeps the target peer it was given. In this stub a
        // client's ZDO call always goes to the host, whatever peer was named, and is never handled
        // on the client.
        if (targetZDO != ZDOID.None && !m_server)
        {
            // The world's objects live on the host (one world per process), so their calls run there.
            data.m_targetPeerID = GetServerPeerID();
            RouteRPC(data, 0L);
            return;
        }
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data, 0L);
    }

    private long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer p in m_peers)
            if (p.m_server) return p.m_uid;
        return 0L;
    }

    // The host passes a call on to its target (or to everybody but the sender); a client hands it to the host.
    private void RouteRPC(RoutedRPCData data, long cameFrom)
    {
        ZPackage pkg = data.Serialize();
        foreach (ZNetPeer p in m_peers)
        {
            if (!p.IsReady() || p.m_uid == cameFrom || p.m_uid == data.m_senderPeerID) continue;
            if (!m_server || data.m_targetPeerID == Everybody || data.m_targetPeerID == p.m_uid)
                p.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        long from = 0L;
        foreach (ZNetPeer p in m_peers) if (p.m_rpc == rpc) from = p.m_uid;
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data, from);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO != ZDOID.None)
        {
            // In this stub a client drops calls aimed at a ZDO, unlike the game, which hands them
            // to that ZDO's ZNetView on any side that has the object.
            if (!m_server) return;
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data.m_targetZDO)?.GetComponent<ZNetView>() : null;
            if (view) view.HandleRoutedRPC(data);
            return;
        }
        if (!m_functions.TryGetValue(data.m_methodHash, out Handler h)) return;
        object[] args = new object[h.Args.Length + 1];
        args[0] = data.m_senderPeerID;
        for (int i = 0; i < h.Args.Length; i++) args[i + 1] = ZRpc.Read(h.Args[i], data.m_parameters);
        ZRpc.Call(h.Call, args);
    }
}
