// Stand-in for the game's TextInput (not the game): only what the plug-in uses.
public class TextInput : UnityEngine.MonoBehaviour {
    public static bool IsVisible() => false; // added by game-world until the screens stand-in lands
}
