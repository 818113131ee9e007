// Stand-in for the game's Location (not the game): only what the plug-in uses.
public class Location : UnityEngine.MonoBehaviour { }
