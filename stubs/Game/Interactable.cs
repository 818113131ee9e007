// Stand-in for the game's Interactable (not the game): only what the plug-in uses.
public interface Interactable { }
