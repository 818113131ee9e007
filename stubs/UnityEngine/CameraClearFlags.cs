// Stand-in for the Unity engine type UnityEngine.CameraClearFlags (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
}
