// Stand-in for the game's Version (not the game): the running game's version.
public static class Version
{
    public static GameVersion CurrentVersion = new GameVersion(0, 220, 5);

    public static string GetVersionString(bool includeMercurialHash = false) => CurrentVersion.ToString();
}
