// Stand-in for the game's Localization (not the game): only what the plug-in uses.
public class Localization { }
