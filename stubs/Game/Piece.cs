// Stand-in for the game's Piece (not the game): only what the plug-in uses.
public class Piece : UnityEngine.MonoBehaviour { }
