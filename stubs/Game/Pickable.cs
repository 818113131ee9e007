// Stand-in for the game's Pickable (not the game): only what the plug-in uses.
public class Pickable : UnityEngine.MonoBehaviour { }
