// Stand-in for the game's BlockList (not the game): only what the plug-in uses.
public static class BlockList { }
