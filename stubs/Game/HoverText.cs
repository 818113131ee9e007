// Stand-in for the game's HoverText (not the game): only what the plug-in uses.
public class HoverText : UnityEngine.MonoBehaviour { }
