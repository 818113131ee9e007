// Stand-in for the Unity engine type UnityEngine.Rendering.ShadowCastingMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
