// Stand-in for the game's DLCMan (not the game): only what the plug-in uses.
public class DLCMan : UnityEngine.MonoBehaviour { }
