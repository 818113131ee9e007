// Stand-in for the game's Minimap (not the game): only what the plug-in uses.
public class Minimap : UnityEngine.MonoBehaviour {
    public static bool IsOpen() => false; // added by game-world until the screens stand-in lands
}
