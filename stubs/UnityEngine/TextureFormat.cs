// Stand-in for the Unity engine type UnityEngine.TextureFormat (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
}
