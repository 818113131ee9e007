// Stand-in for the game's CookingStation (not the game): only what the plug-in uses.
public class CookingStation : UnityEngine.MonoBehaviour { }
