// Stand-in for the game's ZDOVars (not the game): only what the plug-in uses.
public static class ZDOVars { }
