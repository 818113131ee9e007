// Stand-in for the game's KeyHints (not the game): only what the plug-in uses.
public class KeyHints : UnityEngine.MonoBehaviour { }
