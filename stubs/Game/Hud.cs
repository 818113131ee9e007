// Stand-in for the game's Hud (not the game): only what the plug-in uses.
public class Hud : UnityEngine.MonoBehaviour { }
