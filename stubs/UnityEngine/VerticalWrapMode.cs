// Stand-in for the Unity engine type UnityEngine.VerticalWrapMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
}
