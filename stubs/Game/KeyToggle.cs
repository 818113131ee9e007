// Stand-in for the game's KeyToggle (not the game): only what the plug-in uses.
public class KeyToggle : UnityEngine.MonoBehaviour { }
