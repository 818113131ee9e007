// Stand-in for the game's UserInfo (not the game): only what the plug-in uses.
public class UserInfo { }
