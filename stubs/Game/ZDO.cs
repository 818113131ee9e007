// Stand-in for the game's ZDO (not the game): only what the plug-in uses.
public class ZDO { }
