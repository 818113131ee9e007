// Stand-in for the Unity engine type UnityEngine.LayerMask (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct LayerMask { }
}
