// Stand-in for the game's UIGamePad (not the game): only what the plug-in uses.
public class UIGamePad : UnityEngine.MonoBehaviour { }
