// Stand-in for the Unity engine type UnityEngine.Color (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public struct Color { }
}
