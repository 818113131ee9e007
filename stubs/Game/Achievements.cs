// Stand-in for the game's Achievements (not the game): whether the player's profile has used cheats.
public static class Achievements
{
    public static bool IsCheatedAtAll()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.m_playerStats[0][PlayerStatType.Cheats] > 0f;
    }
}
