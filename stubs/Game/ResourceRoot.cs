// Stand-in for the game's ResourceRoot (not the game): only what the plug-in uses.
public class ResourceRoot : UnityEngine.MonoBehaviour { }
