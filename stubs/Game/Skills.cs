// Stand-in for the game's Skills (not the game): only what the plug-in uses.
public class Skills : UnityEngine.MonoBehaviour { }
