// Stand-in for the game's HotkeyBar (not the game): only what the plug-in uses.
public class HotkeyBar : UnityEngine.MonoBehaviour { }
