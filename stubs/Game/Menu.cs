// Stand-in for the game's Menu (not the game): only what the plug-in uses.
public class Menu : UnityEngine.MonoBehaviour {
    public static bool IsVisible() => false; // added by game-world until the screens stand-in lands
}
