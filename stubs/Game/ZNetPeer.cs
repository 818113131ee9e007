// Stand-in for the game's ZNetPeer (not the game): only what the plug-in uses.
public class ZNetPeer { }
