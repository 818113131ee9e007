// Stand-in for the game's ServerListEntryData (not the game): one server of the join list, with
// what is known of it (name, version, players, world modifiers, reachability).
using System;

public class ServerListEntryData
{
    [Flags]
    public enum Flags { None = 0, Online = 1, Available = 2, MatchmakingData = 4, PasswordProtected = 8, Unjoinable = 16 }

    public string m_serverName = "";
    public GameVersion m_gameVersion;
    public uint m_playerCount;
    public uint m_playerLimit = 10;
    public Flags m_flags;
    public string[] m_modifiers = new string[0];
    public ServerJoinData m_joinData;

    public ServerListEntryData(string name, ServerJoinData joinData)
    {
        m_serverName = name;
        m_joinData = joinData;
    }

    public bool IsOnline => (m_flags & Flags.Online) != 0;
    public bool IsAvailable => (m_flags & Flags.Available) != 0;
    public bool HasMatchmakingData => (m_flags & Flags.MatchmakingData) != 0;
    public bool IsPasswordProtected => (m_flags & Flags.PasswordProtected) != 0;
    public bool IsUnjoinable => (m_flags & Flags.Unjoinable) != 0;
}
