// Stand-in for the Unity engine type UnityEngine.Renderer (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Renderer : Component { }
}
