// Stand-in for the game's MuteList (not the game): only what the plug-in uses.
public static class MuteList { }
