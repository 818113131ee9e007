// Stand-in for the Unity engine type UnityEngine.Rendering.ShadowCastingMode (not the engine): only what the plug-in uses.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
}
