// Stand-in for the game's ConnectIcons (not the game): only what the plug-in uses.
public struct ConnectIcons { }
