// Stand-in for the Unity engine type UnityEngine.CursorMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }
}
