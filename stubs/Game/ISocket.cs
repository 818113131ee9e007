// Stand-in for the game's ISocket (not the game): the connection a ZRpc sends its packages through.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    void Close();
    bool IsHost();
    string GetEndPointString();
    string GetHostName();
    int GetHostPort();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
