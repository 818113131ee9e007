// Stand-in for the game's sockets (not the game): an in-memory socket pair, so a host ZNet and a client
// ZNet in one process exchange packages for real. Stand-in only: ZSocket.Pair makes the two ends; what one
// end sends is queued on the other end and read there by its ZRpc on the next update.
using System.Collections.Generic;

public class ZSocket : ISocket
{
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private ZSocket m_other;
    private bool m_open = true;
    private readonly bool m_host;
    private readonly string m_endPoint;
    private int m_sentBytes, m_recvBytes;
    private static int s_count;

    private ZSocket(bool host, string endPoint) { m_host = host; m_endPoint = endPoint; }

    // Stand-in only: a connected pair; hostSide lives on the host, clientSide on the client.
    public static void Pair(out ZSocket hostSide, out ZSocket clientSide)
    {
        int n = ++s_count;
        hostSide = new ZSocket(false, "inproc-client-" + n);
        clientSide = new ZSocket(true, "inproc-host");
        hostSide.m_other = clientSide;
        clientSide.m_other = hostSide;
    }

    public bool IsConnected() => m_open;

    public void Send(ZPackage pkg)
    {
        if (!m_open || m_other == null) return;
        byte[] data = pkg.GetArray();
        m_sentBytes += data.Length;
        m_other.m_inbox.Enqueue(data);
    }

    public ZPackage Recv()
    {
        if (m_inbox.Count == 0) return null;
        byte[] data = m_inbox.Dequeue();
        m_recvBytes += data.Length;
        return new ZPackage(data);
    }

    public bool GotNewData() => m_inbox.Count > 0;

    public void Close()
    {
        m_open = false;
        if (m_other != null) m_other.m_open = false;
    }

    public bool IsHost() => m_host;
    public string GetEndPointString() => m_endPoint;
    public string GetHostName() => m_endPoint;
    public int GetHostPort() => ZNet.m_hostPort;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = m_open ? 1f : 0f;
        ping = 0;
        outByteSec = m_sentBytes;
        inByteSec = m_recvBytes;
    }
}
