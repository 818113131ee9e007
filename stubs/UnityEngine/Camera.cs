// Stand-in for the Unity engine type UnityEngine.Camera (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Camera : Behaviour { }
}
