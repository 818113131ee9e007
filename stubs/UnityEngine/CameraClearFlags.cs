// Stand-in for the Unity engine type UnityEngine.CameraClearFlags (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum CameraClearFlags { }
}
