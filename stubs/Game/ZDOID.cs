// Stand-in for the game's ZDOID (not the game): only what the plug-in uses.
public struct ZDOID { }
