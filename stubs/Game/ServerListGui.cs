// Stand-in for the game's ServerListGui (not the game): only what the plug-in uses.
public class ServerListGui : UnityEngine.MonoBehaviour { }
