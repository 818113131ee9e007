// Stand-in for the game's ZDOPool (not the game): only what the plug-in uses.
public static class ZDOPool { }
