// Stand-in for the Unity engine type UnityEngine.RenderingPath (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
}
