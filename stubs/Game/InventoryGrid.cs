// Stand-in for the game's InventoryGrid (not the game): only what the plug-in uses.
public class InventoryGrid : UnityEngine.MonoBehaviour { }
