// Stand-in for the Unity engine type UnityEngine.RenderTextureFormat (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }
}
