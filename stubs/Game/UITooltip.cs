// Stand-in for the game's UITooltip (not the game): only what the plug-in uses.
public class UITooltip : UnityEngine.MonoBehaviour { }
