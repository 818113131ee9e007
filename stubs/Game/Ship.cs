// Stand-in for the game's Ship (not the game): only what the plug-in uses.
public class Ship : UnityEngine.MonoBehaviour { }
