// Stand-in for the game's GamepadGlyphs (not the game): only what the plug-in uses.
public static class GamepadGlyphs { }
