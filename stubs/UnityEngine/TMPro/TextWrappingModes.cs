// Stand-in for the Unity engine type TMPro.TextWrappingModes (not the engine): only what the plug-in uses.
namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
}
