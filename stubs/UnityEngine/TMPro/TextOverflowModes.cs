// Stand-in for the Unity engine type TMPro.TextOverflowModes (not the engine): only what the plug-in uses.
namespace TMPro
{
    public enum TextOverflowModes { }
}
