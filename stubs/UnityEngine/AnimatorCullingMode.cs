// Stand-in for the Unity engine type UnityEngine.AnimatorCullingMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
}
