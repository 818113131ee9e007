// Stand-in for the game's DamageText (not the game): only what the plug-in uses.
public class DamageText : UnityEngine.MonoBehaviour { }
