// Stand-in for the game's PlayerController (not the game): only what the plug-in uses.
public class PlayerController : UnityEngine.MonoBehaviour { }
