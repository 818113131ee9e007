// Stand-in for the game's InventoryGui (not the game): only what the plug-in uses.
public class InventoryGui : UnityEngine.MonoBehaviour { }
