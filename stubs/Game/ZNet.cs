// Stand-in for the game's ZNet (not the game): only what the plug-in uses.
public class ZNet : UnityEngine.MonoBehaviour { }
