// Stand-in for the game's ConnectPanel (not the game): only what the plug-in uses.
public class ConnectPanel : UnityEngine.MonoBehaviour { }
