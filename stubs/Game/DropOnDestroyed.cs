// Stand-in for the game's DropOnDestroyed (not the game): only what the plug-in uses.
public class DropOnDestroyed : UnityEngine.MonoBehaviour { }
