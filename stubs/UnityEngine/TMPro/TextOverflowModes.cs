// Stand-in for the Unity engine type TMPro.TextOverflowModes (not the engine): only what the plug-in uses.
namespace TMPro
{
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }
}
