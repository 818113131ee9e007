// Stand-in for the game's ZCursor (not the game): only what the plug-in uses.
public class ZCursor { }
