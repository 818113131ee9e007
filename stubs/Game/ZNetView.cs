// Stand-in for the game's ZNetView (not the game): only what the plug-in uses.
public class ZNetView : UnityEngine.MonoBehaviour { }
