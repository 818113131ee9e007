// Stand-in for the game's ZoneSystem (not the game): only what the plug-in uses.
public class ZoneSystem : UnityEngine.MonoBehaviour { }
