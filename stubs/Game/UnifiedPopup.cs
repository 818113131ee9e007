// Stand-in for the game's UnifiedPopup (not the game): only what the plug-in uses.
public class UnifiedPopup : UnityEngine.MonoBehaviour { }
