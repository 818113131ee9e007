// Stand-in for the game's ZNetScene (not the game): only what the plug-in uses.
public class ZNetScene : UnityEngine.MonoBehaviour { }
