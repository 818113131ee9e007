// Stand-in for the game's Door (not the game): only what the plug-in uses.
public class Door : UnityEngine.MonoBehaviour { }
