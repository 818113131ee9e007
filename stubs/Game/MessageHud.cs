// Stand-in for the game's MessageHud (not the game): only what the plug-in uses.
public class MessageHud : UnityEngine.MonoBehaviour { }
