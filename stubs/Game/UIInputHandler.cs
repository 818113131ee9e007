// Stand-in for the game's UIInputHandler (not the game): only what the plug-in uses.
public class UIInputHandler : UnityEngine.MonoBehaviour { }
