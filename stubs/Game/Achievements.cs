// Stand-in for the game's Achievements (not the game): only what the plug-in uses.
public static class Achievements { }
