// Stand-in for the Unity engine type TMPro.TMP_TextUtilities (not the engine): only what the plug-in uses.
namespace TMPro
{
    public static class TMP_TextUtilities { }
}
