// Stand-in for the game's PlayerProfile (not the game): a character's name, id, statistics and saved
// player data. The stand-in keeps it in memory; its file name is the character's name.
using System.Collections.Generic;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();

        public float this[PlayerStatType type]
        {
            get => m_stats.TryGetValue(type, out float v) ? v : 0f;
            set => m_stats[type] = value;
        }
    }

    private static bool s_bypassCheatChecks;

    public PlayerStats[] m_playerStats = { new PlayerStats() };

    private string m_filename = "";
    private string m_playerName = "";
    private long m_playerID;
    private byte[] m_playerData;

    public PlayerProfile(string filename, string playerName, long playerID)
    {
        m_filename = filename ?? "";
        m_playerName = playerName ?? "";
        m_playerID = playerID;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void IncrementStat(PlayerStatType stat, float amount = 1f) => m_playerStats[0][stat] += amount;

    public static void Add(Dictionary<string, float> stats, string key, float amount)
    {
        stats.TryGetValue(key, out float v);
        stats[key] = v + amount;
    }

    public bool HaveSavedData() => m_playerData != null;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}
