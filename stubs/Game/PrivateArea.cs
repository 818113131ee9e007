// Stand-in for the game's PrivateArea (not the game): only what the plug-in uses.
public class PrivateArea : UnityEngine.MonoBehaviour { }
