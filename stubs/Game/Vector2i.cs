// Stand-in for the game's Vector2i (not the game): only what the plug-in uses.
public struct Vector2i { }
