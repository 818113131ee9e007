// Stand-in for the game's BuildUiTagButton (not the game): only what the plug-in uses.
public class BuildUiTagButton : UnityEngine.MonoBehaviour { }
