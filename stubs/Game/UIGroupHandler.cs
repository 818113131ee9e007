// Stand-in for the game's UIGroupHandler (not the game): only what the plug-in uses.
public class UIGroupHandler : UnityEngine.MonoBehaviour { }
