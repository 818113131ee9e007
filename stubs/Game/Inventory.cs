// Stand-in for the game's Inventory (not the game): only what the plug-in uses.
public class Inventory { }
