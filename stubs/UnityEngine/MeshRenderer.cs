// Stand-in for the Unity engine type UnityEngine.MeshRenderer (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class MeshRenderer : Renderer { }
}
