// Stand-in for the game's Fireplace (not the game): only what the plug-in uses.
public class Fireplace : UnityEngine.MonoBehaviour { }
