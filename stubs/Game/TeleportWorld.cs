// Stand-in for the game's TeleportWorld (not the game): only what the plug-in uses.
public class TeleportWorld : UnityEngine.MonoBehaviour { }
