// Stand-in for the Unity engine type UnityEngine.TextureWrapMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
}
