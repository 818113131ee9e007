// Stand-in for the Unity engine type UnityEngine.AnimatorCullingMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum AnimatorCullingMode { }
}
