// Stand-in for the Unity engine type UnityEngine.SpriteMeshType (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
}
