// Stand-in for the Unity engine type UnityEngine.Component (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Component : Object { }
}
