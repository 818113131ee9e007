// Stand-in for the game's ZNet (not the game): the network session of one side, host or client, with its
// peers. Connections are in-memory socket pairs (ZSocket), so a host and a client run in one process.
//
// Stand-in-only members, for the host example and the tests:
//   ZNet.SetServer(server, openServer, password, world)  - decides what the next ZNet to wake up is
//                                                          (a world's Game.StartWorld calls it for the host);
//   client.Connect(host, playerName)                     - links a client ZNet to a host ZNet; the usual
//                                                          handshake (password, peer info) then runs over
//                                                          the sockets as both sides update each frame.
// ZNet.instance is the first ZNet that woke up (the local side). While a ZNet handles what reached it,
// ZNet.instance and ZRoutedRpc.instance point at that ZNet, so handlers see their own side.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static int m_hostPort = 2456;

    public RectTransform m_passwordDialog;

    public enum ConnectionStatus
    {
        None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword,
        ErrorAlreadyConnected, ErrorBanned, ErrorFull,
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public Vector3 m_position;
    }

    private static bool s_isServer = true;
    private static bool s_openServer;
    private static string s_password = "";
    private static World s_world;
    private static long s_uidCounter;

    private bool m_isServer;
    private bool m_openServer;
    private string m_password = "";
    private World m_world;
    private long m_uid;
    private string m_playerName = "";
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private ZRpc m_tempPasswordRPC;
    private double m_netTime;
    private bool m_publicReferencePosition;

    // Stand-in only: what the next ZNet to wake up is.
    public static void SetServer(bool server, bool openServer, string password, World world)
    {
        s_isServer = server;
        s_openServer = openServer;
        s_password = password ?? "";
        s_world = world;
    }

    private void Awake()
    {
        if (instance == null) instance = this;
        m_isServer = s_isServer;
        m_openServer = s_openServer;
        m_password = s_password;
        m_world = s_world;
        m_uid = 10000L + ++s_uidCounter;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_uid);
        if (ZRoutedRpc.instance == null || instance == this) ZRoutedRpc.instance = m_routedRpc;
        if (ZDOMan.instance == null) m_zdoMan = new ZDOMan(m_uid);
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        m_netTime = (System.DateTime.Now - System.DateTime.MinValue).TotalSeconds;
        if (!m_passwordDialog)
        {
            GameObject dlg = new GameObject("PasswordDialog", typeof(RectTransform));
            dlg.transform.SetParent(transform, false);
            dlg.SetActive(false);
            m_passwordDialog = dlg.GetComponent<RectTransform>();
        }
        // The next ZNet is a host again unless told otherwise.
        s_isServer = true;
        s_openServer = false;
        s_password = "";
    }

    private void Start()
    {
        if (m_playerName.Length == 0 && Game.instance != null && Game.instance.GetPlayerProfile() != null)
            m_playerName = Game.instance.GetPlayerProfile().GetName();
        if (m_isServer) UpdatePlayerList();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        ZNet prev = Enter();
        try
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
                peer.m_rpc.Update(Time.deltaTime);
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        finally { Leave(prev); }
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (instance == this) instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (m_zdoMan != null && ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    private ZNet Enter()
    {
        ZNet prev = instance;
        instance = this;
        ZRoutedRpc.instance = m_routedRpc;
        return prev;
    }

    private static void Leave(ZNet prev)
    {
        instance = prev;
        ZRoutedRpc.instance = prev ? prev.m_routedRpc : null;
    }

    // Stand-in only: connects this (client) ZNet to a host ZNet through an in-memory socket pair.
    public ZNetPeer Connect(ZNet host, string playerName = "Client")
    {
        m_playerName = playerName ?? "";
        ZSocket.Pair(out ZSocket hostSide, out ZSocket clientSide);
        ZNet prev = host.Enter();
        try { host.OnNewConnection(new ZNetPeer(hostSide, false)); }
        finally { Leave(prev); }
        ZNetPeer toHost = new ZNetPeer(clientSide, true);
        prev = Enter();
        try { OnNewConnection(toHost); }
        finally { Leave(prev); }
        return toHost;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<bool>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    private void RPC_ServerHandshake(ZRpc rpc)
    {
        rpc.Invoke("ClientHandshake", !string.IsNullOrEmpty(m_password));
    }

    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword)
    {
        if (needPassword)
        {
            m_passwordDialog.gameObject.SetActive(true);
            m_tempPasswordRPC = rpc;
        }
        else SendPeerInfo(rpc, "");
    }

    private void OnPasswordEntered(string pwd)
    {
        if (m_tempPasswordRPC == null || !m_tempPasswordRPC.IsConnected()) return;
        m_passwordDialog.gameObject.SetActive(false);
        SendPeerInfo(m_tempPasswordRPC, pwd);
        m_tempPasswordRPC = null;
    }

    private void SendPeerInfo(ZRpc rpc, string password)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(m_playerName);
        pkg.Write(password ?? "");
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        string password = pkg.ReadString();
        if (m_isServer)
        {
            if (!string.IsNullOrEmpty(m_password) && password != m_password)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
                Disconnect(peer);
                return;
            }
            peer.m_uid = uid;
            peer.m_playerName = name;
            peer.m_userInfo = new UserInfo { m_displayName = name, m_id = new Splatform.PlatformUserID("Local_" + uid) };
            SendPeerInfo(rpc, "");
            m_routedRpc.AddPeer(peer);
            UpdatePlayerList();
        }
        else
        {
            peer.m_uid = uid;
            peer.m_playerName = name;
            peer.m_server = true;
            m_connectionStatus = ConnectionStatus.Connected;
            m_routedRpc.AddPeer(peer);
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (!string.IsNullOrEmpty(m_playerName) || Player.m_localPlayer)
            m_players.Add(new PlayerInfo
            {
                m_name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : m_playerName,
                m_host = "",
                m_characterID = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None,
                m_userInfo = new UserInfo { m_displayName = m_playerName, m_id = new Splatform.PlatformUserID("Local_" + m_uid) },
            });
        foreach (ZNetPeer p in m_peers)
            if (p.IsReady())
                m_players.Add(new PlayerInfo { m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID, m_userInfo = p.m_userInfo });
        ZPackage pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            pkg.Write(info.m_name ?? "");
            pkg.Write(info.m_host ?? "");
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_userInfo != null ? info.m_userInfo.m_id.ToString() : "");
        }
        foreach (ZNetPeer p in m_peers)
            if (p.IsReady()) p.m_rpc.Invoke("PlayerList", pkg);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            PlayerInfo info = new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID() };
            info.m_userInfo = new UserInfo { m_displayName = info.m_name, m_id = new Splatform.PlatformUserID(pkg.ReadString()) };
            m_players.Add(info);
        }
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_rpc == rpc) return p;
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p;
        return null;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        peer.m_socket.Close();
        if (m_isServer) UpdatePlayerList();
        else if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    /// <summary>
    /// The save argument is ignored and nothing is saved here, unlike the game's ZNet, where
    /// Shutdown(true) saves the world before the connections close.
    /// </summary>
    public void Shutdown(bool save = true)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_connectionStatus = ConnectionStatus.None;
    }

    public bool IsServer() => m_isServer;
    public static bool IsSinglePlayer => instance != null && instance.m_isServer && !instance.m_openServer;
    public static long GetUID() => instance != null ? instance.m_uid : 0L;
    public static ConnectionStatus GetConnectionStatus() => instance != null ? instance.m_connectionStatus : ConnectionStatus.None;

    public static string GetServerString()
    {
        ZNetPeer server = instance != null ? instance.GetServerPeer() : null;
        return server != null ? server.m_socket.GetHostName() + ":" + server.m_socket.GetHostPort() : "";
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers()
    {
        List<ZNetPeer> list = new List<ZNetPeer>();
        foreach (ZNetPeer p in m_peers) if (p.IsReady()) list.Add(p);
        return list;
    }

    public int GetPeerConnections() => m_peers.Count;
    public int GetNrOfPlayers() => m_players.Count;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    // Whether this player's position is shared with the others (on the map).
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;
    public int GetHostPort() => m_hostPort;

    // The network time: the host's clock when it started, advanced by the frames since.
    public System.DateTime GetTime() => new System.DateTime((long)(m_netTime * System.TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;

    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = 0;
        ZNetPeer server = GetServerPeer();
        if (server != null) server.m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec);
    }
}
