// Stand-in for the Unity engine type UnityEngine.Light (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Light : Behaviour { }
}
