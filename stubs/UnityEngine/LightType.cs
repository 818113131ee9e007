// Stand-in for the Unity engine type UnityEngine.LightType (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
}
