// Stand-in for the Unity engine type UnityEngine.TextCore.FaceInfo (not the engine): only what the plug-in uses.
namespace UnityEngine.TextCore
{
    public struct FaceInfo { }
}
