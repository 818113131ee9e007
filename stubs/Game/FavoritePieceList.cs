// Stand-in for the game's FavoritePieceList (not the game): only what the plug-in uses.
public class FavoritePieceList { }
