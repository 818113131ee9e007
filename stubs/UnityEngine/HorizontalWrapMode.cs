// Stand-in for the Unity engine type UnityEngine.HorizontalWrapMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
}
