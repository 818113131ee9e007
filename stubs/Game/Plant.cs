// Stand-in for the game's Plant (not the game): only what the plug-in uses.
public class Plant : UnityEngine.MonoBehaviour { }
