// Stand-in for the game's StatusEffect (not the game): only what the plug-in uses.
public class StatusEffect : UnityEngine.ScriptableObject { }
