// Stand-in for the game's AccessibilitySettings (not the game): only what the plug-in uses.
public class AccessibilitySettings : UnityEngine.MonoBehaviour { }
