// Stand-in for the game's BaseAI (not the game): only what the plug-in uses.
public class BaseAI : UnityEngine.MonoBehaviour { }
