// Stand-in for the Unity engine type UnityEngine.Profiling.Profiler (not the engine): managed heap size.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
    }
}
