// Stand-in for the Unity engine type UnityEngine.LineTextureMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
}
