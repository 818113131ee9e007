// Stand-in for the game's Vagon (not the game): only what the plug-in uses.
public class Vagon : UnityEngine.MonoBehaviour { }
