// Stand-in for the game's Fermenter (not the game): only what the plug-in uses.
public class Fermenter : UnityEngine.MonoBehaviour { }
