// Stand-in for the game's WorldPresets (not the game): the preset world settings of the server
// options.
public enum WorldPresets { Default, Custom, Easy, Hard, Hardcore, Casual, Hammer, Immersive }
