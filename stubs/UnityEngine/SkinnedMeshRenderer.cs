// Stand-in for the Unity engine type UnityEngine.SkinnedMeshRenderer (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer { }
}
