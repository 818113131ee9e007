// Stand-in for the game's BuildUiFavoritesDropdown (not the game): only what the plug-in uses.
public class BuildUiFavoritesDropdown : UnityEngine.MonoBehaviour { }
