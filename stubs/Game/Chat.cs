// Stand-in for the game's Chat (not the game): only what the plug-in uses.
public class Chat : Terminal {
    public static Chat instance; // added by game-world until the screens stand-in lands
    public bool HasFocus() => false; // added by game-world until the screens stand-in lands
}
