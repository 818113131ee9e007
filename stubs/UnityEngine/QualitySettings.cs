// Stand-in for the Unity engine type UnityEngine.QualitySettings (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public static class QualitySettings { }
}
