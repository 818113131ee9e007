// Stand-in for the game's Destructible (not the game): only what the plug-in uses.
public class Destructible : UnityEngine.MonoBehaviour { }
