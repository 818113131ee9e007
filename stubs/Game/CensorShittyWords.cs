// Stand-in for the game's CensorShittyWords (not the game): only what the plug-in uses.
public static class CensorShittyWords { }
