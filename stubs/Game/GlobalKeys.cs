// Stand-in for the game's GlobalKeys (not the game): only what the plug-in uses.
public enum GlobalKeys { }
