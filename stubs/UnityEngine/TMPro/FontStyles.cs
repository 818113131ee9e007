// Stand-in for the Unity engine type TMPro.FontStyles (not the engine): only what the plug-in uses.
namespace TMPro
{
    public enum FontStyles { }
}
