// Stand-in for the game's Heightmap (not the game): only what the plug-in uses.
public class Heightmap : UnityEngine.MonoBehaviour { }
