// Stand-in for the game's Hoverable (not the game): only what the plug-in uses.
public interface Hoverable { }
