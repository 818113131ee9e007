// Stand-in for the Unity engine type UnityEngine.RenderMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
}
