// Stand-in for the Unity engine type UnityEngine.Canvas (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Canvas : Behaviour { }
}
