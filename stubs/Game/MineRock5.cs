// Stand-in for the game's MineRock5 (not the game): only what the plug-in uses.
public class MineRock5 : UnityEngine.MonoBehaviour { }
