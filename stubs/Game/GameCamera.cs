// Stand-in for the game's GameCamera (not the game): only what the plug-in uses.
public class GameCamera : UnityEngine.MonoBehaviour { }
