// Stand-in for the game's BuildUi (not the game): only what the plug-in uses.
public class BuildUi : UnityEngine.MonoBehaviour { }
