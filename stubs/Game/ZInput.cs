// Stand-in for the game's ZInput (not the game): only what the plug-in uses.
public class ZInput { }
