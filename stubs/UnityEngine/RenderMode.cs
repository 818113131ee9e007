// Stand-in for the Unity engine type UnityEngine.RenderMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum RenderMode { }
}
