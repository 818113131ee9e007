// Stand-in for the game's EnemyHud (not the game): only what the plug-in uses.
public class EnemyHud : UnityEngine.MonoBehaviour { }
