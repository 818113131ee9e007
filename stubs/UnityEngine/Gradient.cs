// Stand-in for the Unity engine type UnityEngine.Gradient (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Gradient { }
}
