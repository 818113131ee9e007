// Stand-in for the Unity engine type UnityEngine.Input (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public static class Input
    {
        // added by loader-api until engine-core lands: declarations only
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyUp(KeyCode key) => false;
    }
}
