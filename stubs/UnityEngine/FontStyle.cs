// Stand-in for the Unity engine type UnityEngine.FontStyle (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
}
