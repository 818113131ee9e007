// Stand-in for the game's ZDOExtraData (not the game): only what the plug-in uses.
public static class ZDOExtraData { }
