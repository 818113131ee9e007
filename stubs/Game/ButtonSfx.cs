// Stand-in for the game's ButtonSfx (not the game): only what the plug-in uses.
public class ButtonSfx : UnityEngine.MonoBehaviour { }
