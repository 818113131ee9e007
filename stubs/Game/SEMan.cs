// Stand-in for the game's SEMan (not the game): only what the plug-in uses.
public class SEMan { }
