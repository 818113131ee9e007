// Stand-in for the game's TextsDialog (not the game): only what the plug-in uses.
public class TextsDialog : UnityEngine.MonoBehaviour { }
