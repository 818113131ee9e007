// Stand-in for the game's Console (not the game): only what the plug-in uses.
public class Console : Terminal {
    public static bool IsVisible() => false; // added by game-world until the screens stand-in lands
}
