// Stand-in for the Unity engine type UnityEngine.Font (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Font : Object { }
}
