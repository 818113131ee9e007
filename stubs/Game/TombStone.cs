// Stand-in for the game's TombStone (not the game): only what the plug-in uses.
public class TombStone : UnityEngine.MonoBehaviour { }
