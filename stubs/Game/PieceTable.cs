// Stand-in for the game's PieceTable (not the game): only what the plug-in uses.
public class PieceTable : UnityEngine.MonoBehaviour { }
