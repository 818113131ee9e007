// Stand-in for the Unity engine type UnityEngine.RenderingPath (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum RenderingPath { }
}
