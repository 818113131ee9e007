// Stand-in for the game's CensorShittyWords (not the game): the user-text filter. With no word list in the
// stand-in, text passes unchanged.
using Splatform;

public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, PlatformUserID user = default(PlatformUserID), long playerId = 0L)
        => text ?? "";
}
