// Stand-in for the game's EnvMan (not the game): only what the plug-in uses.
public class EnvMan : UnityEngine.MonoBehaviour { }
