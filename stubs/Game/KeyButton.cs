// Stand-in for the game's KeyButton (not the game): only what the plug-in uses.
public class KeyButton : UnityEngine.MonoBehaviour { }
