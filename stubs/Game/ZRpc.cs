// Stand-in for the game's ZRpc (not the game): only what the plug-in uses.
public class ZRpc { }
