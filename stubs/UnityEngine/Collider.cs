// Stand-in for the Unity engine type UnityEngine.Collider (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Collider : Component { }
}
