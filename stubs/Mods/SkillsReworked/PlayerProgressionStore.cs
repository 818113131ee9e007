// Stand-in for Skills Reworked's SkillsReworked.Persistence.PlayerProgressionStore (not the mod):
// the prestige rank and the points spent, kept in the player's custom data, so they are saved
// with the character.
namespace SkillsReworked.Persistence
{
    public static class PlayerProgressionStore
    {
        const string RankKey = "m2_sr_rank", SpentKey = "m2_sr_spent";

        public static int GetPrestigeRank(Player player) => Read(player, RankKey);
        internal static void SetPrestigeRank(Player player, int rank) => player.m_customData[RankKey] = rank.ToString();

        internal static int GetSpent(Player player) => Read(player, SpentKey);
        internal static void SetSpent(Player player, int spent) => player.m_customData[SpentKey] = spent.ToString();

        static int Read(Player player, string key) =>
            player.m_customData.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : 0;
    }
}
