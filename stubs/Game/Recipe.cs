// Stand-in for the game's Recipe (not the game): only what the plug-in uses.
public class Recipe : UnityEngine.ScriptableObject { }
