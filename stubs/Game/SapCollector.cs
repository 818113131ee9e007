// Stand-in for the game's SapCollector (not the game): only what the plug-in uses.
public class SapCollector : UnityEngine.MonoBehaviour { }
