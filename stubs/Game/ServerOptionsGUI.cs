// Stand-in for the game's ServerOptionsGUI (not the game): only what the plug-in uses.
public class ServerOptionsGUI : UnityEngine.MonoBehaviour { }
