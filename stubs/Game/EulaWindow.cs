// Stand-in for the game's EulaWindow (not the game): only what the plug-in uses.
public class EulaWindow : UnityEngine.MonoBehaviour { }
