// Stand-in for the Unity engine type UnityEngine.Profiling.Profiler (not the engine): only what the plug-in uses.
namespace UnityEngine.Profiling
{
    public static class Profiler { }
}
