// Stand-in for the game's StationExtension (not the game): only what the plug-in uses.
public class StationExtension : UnityEngine.MonoBehaviour { }
