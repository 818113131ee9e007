// Stand-in for the game's WorldGenerator (not the game): only what the plug-in uses.
public class WorldGenerator { }
