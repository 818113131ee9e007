// Stand-in for the Unity engine type UnityEngine.LineTextureMode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum LineTextureMode { }
}
