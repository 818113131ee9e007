// Stand-in for the game's FejdStartup (not the game): only what the plug-in uses.
public class FejdStartup : UnityEngine.MonoBehaviour { }
