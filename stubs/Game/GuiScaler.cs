// Stand-in for the game's GuiScaler (not the game): only what the plug-in uses.
public class GuiScaler : UnityEngine.MonoBehaviour { }
