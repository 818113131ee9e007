// Stand-in for the game's RandomEvent (not the game): only what the plug-in uses.
public class RandomEvent { }
