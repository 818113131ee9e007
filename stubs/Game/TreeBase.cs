// Stand-in for the game's TreeBase (not the game): only what the plug-in uses.
public class TreeBase : UnityEngine.MonoBehaviour { }
