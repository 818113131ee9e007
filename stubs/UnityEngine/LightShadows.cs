// Stand-in for the Unity engine type UnityEngine.LightShadows (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum LightShadows { None = 0 }
}
