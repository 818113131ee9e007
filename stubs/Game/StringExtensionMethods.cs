// Stand-in for the game's StringExtensionMethods (not the game): only what the plug-in uses.
public static class StringExtensionMethods { }
