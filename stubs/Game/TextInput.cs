// Stand-in for the game's TextInput (not the game): only what the plug-in uses.
public class TextInput : UnityEngine.MonoBehaviour { }
