// Stand-in for the Unity engine type UnityEngine.Input (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public static class Input { }
}
