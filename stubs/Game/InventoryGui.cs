// Stand-in for the game's InventoryGui (not the game): only what the plug-in uses.
public class InventoryGui : UnityEngine.MonoBehaviour {
    public static InventoryGui instance; // added by game-world until the screens stand-in lands
    public static bool IsVisible() => false; // added by game-world until the screens stand-in lands
    public void Show(Container container, int activeGroup) { } // added by game-world until the screens stand-in lands
    public void SetInventorySize(int rows) { } // added by game-world until the screens stand-in lands
}
