// Stand-in for the game's VariantDialog (not the game): only what the plug-in uses.
public class VariantDialog : UnityEngine.MonoBehaviour { }
