// Stand-in for the game's ZPackage (not the game): only what the plug-in uses.
public class ZPackage { }
