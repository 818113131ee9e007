// Stand-in for the game's DemoMode (not the game): only what the plug-in uses.
public static class DemoMode { }
