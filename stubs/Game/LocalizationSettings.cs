// Stand-in for the game's LocalizationSettings (not the game): only what the plug-in uses.
public class LocalizationSettings : UnityEngine.MonoBehaviour { }
