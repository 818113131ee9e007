// Stand-in for the game's Utils (not the game): only what the plug-in uses.
public static class Utils { }
