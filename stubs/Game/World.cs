// Stand-in for the game's World (not the game): only what the plug-in uses.
public class World { }
