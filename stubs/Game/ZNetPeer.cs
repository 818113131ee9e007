// Stand-in for the game's ZNetPeer (not the game): one connection of a ZNet, with its ZRpc and the
// player on the other side.
using UnityEngine;

public class ZNetPeer : System.IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public UserInfo m_userInfo = new UserInfo();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // Ready once the other side has told who it is.
    public bool IsReady() => m_uid != 0L;

    public void Dispose() => m_rpc.Dispose();
}
