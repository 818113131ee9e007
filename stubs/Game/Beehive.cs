// Stand-in for the game's Beehive (not the game): only what the plug-in uses.
public class Beehive : UnityEngine.MonoBehaviour { }
