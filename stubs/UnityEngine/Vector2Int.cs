// Stand-in for the Unity engine type UnityEngine.Vector2Int (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct Vector2Int { }
}
