// Stand-in for the game's KeySlider (not the game): only what the plug-in uses.
public class KeySlider : UnityEngine.MonoBehaviour { }
