// Stand-in for the game's CraftingStation (not the game): only what the plug-in uses.
public class CraftingStation : UnityEngine.MonoBehaviour { }
