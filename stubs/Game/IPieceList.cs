// Stand-in for the game's IPieceList (not the game): only what the plug-in uses.
public interface IPieceList { }
