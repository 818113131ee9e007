// Stand-in for the game's Humanoid (not the game): only what the plug-in uses.
public class Humanoid : Character { }
