// Stand-in for the Unity engine type UnityEngine.CursorLockMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum CursorLockMode { None = 0 }
}
