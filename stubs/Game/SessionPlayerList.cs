// Stand-in for the game's SessionPlayerList (not the game): only what the plug-in uses.
public class SessionPlayerList : UnityEngine.MonoBehaviour { }
