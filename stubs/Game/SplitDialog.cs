// Stand-in for the game's SplitDialog (not the game): only what the plug-in uses.
public class SplitDialog : UnityEngine.MonoBehaviour { }
