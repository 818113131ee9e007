// Stand-in for the Unity engine type UnityEngine.Transform (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Transform : Component { }
}
