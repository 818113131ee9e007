// Stand-in for the game's Feedback (not the game): only what the plug-in uses.
public class Feedback : UnityEngine.MonoBehaviour { }
