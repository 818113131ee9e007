// Stand-in for the Unity engine type UnityEngine.Vector4 (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct Vector4 { }
}
