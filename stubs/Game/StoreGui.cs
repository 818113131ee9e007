// Stand-in for the game's StoreGui (not the game): only what the plug-in uses.
public class StoreGui : UnityEngine.MonoBehaviour {
    public static StoreGui instance; // added by game-world until the screens stand-in lands
    public static bool IsVisible() => false; // added by game-world until the screens stand-in lands
    public void Show(Trader trader) { } // added by game-world until the screens stand-in lands
}
