// Stand-in for the game's EffectList (not the game): only what the plug-in uses.
public class EffectList { }
