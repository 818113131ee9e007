// Stand-in for the game's BiomeSector (not the game): only what the plug-in uses.
public struct BiomeSector { }
