// Stand-in for the game's Player (not the game): only what the plug-in uses.
public class Player : Humanoid { }
