// Stand-in for the game's TabHandler (not the game): only what the plug-in uses.
public class TabHandler : UnityEngine.MonoBehaviour { }
