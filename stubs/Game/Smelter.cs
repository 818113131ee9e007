// Stand-in for the game's Smelter (not the game): only what the plug-in uses.
public class Smelter : UnityEngine.MonoBehaviour { }
