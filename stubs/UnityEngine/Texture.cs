// Stand-in for the Unity engine type UnityEngine.Texture (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Texture : Object { }
}
