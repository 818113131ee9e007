// Stand-in for the game's ZRoutedRpc (not the game): only what the plug-in uses.
public class ZRoutedRpc { }
