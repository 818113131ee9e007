// Stand-in for the game's Console (not the game): only what the plug-in uses.
public class Console : Terminal { }
