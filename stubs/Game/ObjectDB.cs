// Stand-in for the game's ObjectDB (not the game): only what the plug-in uses.
public class ObjectDB : UnityEngine.MonoBehaviour { }
