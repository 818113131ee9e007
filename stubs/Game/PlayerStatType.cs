// Stand-in for the game's PlayerStatType (not the game): only what the plug-in uses.
public enum PlayerStatType { }
