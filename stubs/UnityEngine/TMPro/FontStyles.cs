// Stand-in for the Unity engine type TMPro.FontStyles (not the engine): only what the plug-in uses.
namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Italic = 2, UpperCase = 16, Strikethrough = 64 }
}
