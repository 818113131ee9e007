// Stand-in for the Unity engine type UnityEngine.Application (not the engine): only what the plug-in uses.
// isFocused can be set by the host or a test (stand-in only); OpenURL opens nothing, it logs.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static string unityVersion => "6000.0.0f1";

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        // True for a headless (dedicated server) run; the host sets it.
        public static bool isBatchMode { get; set; }
    }
}
