// Stand-in for the game's Game (not the game): only what the plug-in uses.
public class Game : UnityEngine.MonoBehaviour { }
