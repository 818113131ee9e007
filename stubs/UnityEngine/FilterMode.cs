// Stand-in for the Unity engine type UnityEngine.FilterMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
}
