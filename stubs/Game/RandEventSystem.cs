// Stand-in for the game's RandEventSystem (not the game): only what the plug-in uses.
public class RandEventSystem : UnityEngine.MonoBehaviour { }
