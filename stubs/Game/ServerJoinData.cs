// Stand-in for the game's ServerJoinData (not the game): where to join a server (its address);
// two are equal when they name the same address.
public class ServerJoinData
{
    public readonly string m_address;

    public ServerJoinData(string address) => m_address = address ?? "";

    public override bool Equals(object obj) => obj is ServerJoinData other && other.m_address == m_address;

    public override int GetHashCode() => m_address.GetHashCode();

    public override string ToString() => m_address;
}
