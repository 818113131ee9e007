// Stand-in for the game's WearNTear (not the game): only what the plug-in uses.
public class WearNTear : UnityEngine.MonoBehaviour { }
