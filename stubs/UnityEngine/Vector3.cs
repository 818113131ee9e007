// Stand-in for the Unity engine type UnityEngine.Vector3 (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct Vector3 { }
}
