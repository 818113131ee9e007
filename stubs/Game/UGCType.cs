// Stand-in for the game's UGCType (not the game): only what the plug-in uses.
public enum UGCType { }
