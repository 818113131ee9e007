// Stand-in for the Unity engine type UnityEngine.Mathf (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public static class Mathf { }
}
