// Stand-in for the Unity engine type UnityEngine.FindObjectsSortMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
}
