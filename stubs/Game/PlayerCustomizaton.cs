// Stand-in for the game's PlayerCustomizaton (not the game): only what the plug-in uses.
public class PlayerCustomizaton : UnityEngine.MonoBehaviour {
    public static bool IsBarberGuiVisible() => false; // added by game-world until the screens stand-in lands
}
