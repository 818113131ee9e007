// Stand-in for the game's Character (not the game): only what the plug-in uses.
public class Character : UnityEngine.MonoBehaviour { }
