// Stand-in for the game's Talker (not the game): only what the plug-in uses.
public class Talker : UnityEngine.MonoBehaviour { }
