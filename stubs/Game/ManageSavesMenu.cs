// Stand-in for the game's ManageSavesMenu (not the game): only what the plug-in uses.
public class ManageSavesMenu : UnityEngine.MonoBehaviour { }
