// Stand-in for the game's ByUsagePieceList (not the game): only what the plug-in uses.
public class ByUsagePieceList { }
