// Stand-in for the game's StoreGui (not the game): only what the plug-in uses.
public class StoreGui : UnityEngine.MonoBehaviour { }
