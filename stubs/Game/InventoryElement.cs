// Stand-in for the game's InventoryElement (not the game): only what the plug-in uses.
public class InventoryElement { }
