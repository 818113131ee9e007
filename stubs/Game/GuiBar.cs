// Stand-in for the game's GuiBar (not the game): only what the plug-in uses.
public class GuiBar : UnityEngine.MonoBehaviour { }
