// Stand-in for the game's HitData (not the game): only what the plug-in uses.
public class HitData { }
