// Stand-in for the Unity engine type UnityEngine.LightRenderMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
}
