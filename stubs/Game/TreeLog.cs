// Stand-in for the game's TreeLog (not the game): only what the plug-in uses.
public class TreeLog : UnityEngine.MonoBehaviour { }
