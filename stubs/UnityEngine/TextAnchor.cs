// Stand-in for the Unity engine type UnityEngine.TextAnchor (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum TextAnchor { }
}
