// Stand-in for the game's Terminal (not the game): only what the plug-in uses.
public class Terminal : UnityEngine.MonoBehaviour { }
