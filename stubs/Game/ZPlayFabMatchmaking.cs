// Stand-in for the game's ZPlayFabMatchmaking (not the game): only what the plug-in uses.
public class ZPlayFabMatchmaking { }
