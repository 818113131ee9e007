// Stand-in for the game's WorldPresets (not the game): only what the plug-in uses.
public class WorldPresets : UnityEngine.MonoBehaviour { }
