// Stand-in for the game's SessionPlayerListEntry (not the game): only what the plug-in uses.
public class SessionPlayerListEntry : UnityEngine.MonoBehaviour { }
