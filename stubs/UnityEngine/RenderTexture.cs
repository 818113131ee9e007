// Stand-in for the Unity engine type UnityEngine.RenderTexture (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class RenderTexture : Texture { }
}
