// Stand-in for the Unity engine type UnityEngine.Sprite (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Sprite : Object { }
}
