// Stand-in for the game's ManageSavesMenuElement (not the game): only what the plug-in uses.
public class ManageSavesMenuElement : UnityEngine.MonoBehaviour { }
