// Stand-in for the game's JoinCode (not the game): only what the plug-in uses.
public class JoinCode : UnityEngine.MonoBehaviour { }
