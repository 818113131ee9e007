// Stand-in for the game's Chat (not the game): only what the plug-in uses.
public class Chat : Terminal { }
