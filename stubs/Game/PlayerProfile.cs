// Stand-in for the game's PlayerProfile (not the game): only what the plug-in uses.
public class PlayerProfile { }
