// Stand-in for the Unity engine type UnityEngine.LineRenderer (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class LineRenderer : Renderer { }
}
