// Stand-in for the game's Container (not the game): only what the plug-in uses.
public class Container : UnityEngine.MonoBehaviour { }
