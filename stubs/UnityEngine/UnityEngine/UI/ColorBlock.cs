// Stand-in for the Unity engine type UnityEngine.UI.ColorBlock (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public struct ColorBlock { }
}
