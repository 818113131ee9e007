// Stand-in for the game's ServerListEntryData (not the game): only what the plug-in uses.
public class ServerListEntryData { }
