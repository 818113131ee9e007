// Stand-in for the game's ZDOMan (not the game): only what the plug-in uses.
public class ZDOMan { }
