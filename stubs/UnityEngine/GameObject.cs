// Stand-in for the Unity engine type UnityEngine.GameObject (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class GameObject : Object { }
}
