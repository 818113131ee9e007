// Stand-in for the game's Trader (not the game): only what the plug-in uses.
public class Trader : UnityEngine.MonoBehaviour { }
