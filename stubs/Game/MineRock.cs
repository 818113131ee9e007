// Stand-in for the game's MineRock (not the game): only what the plug-in uses.
public class MineRock : UnityEngine.MonoBehaviour { }
