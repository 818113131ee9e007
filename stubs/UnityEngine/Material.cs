// Stand-in for the Unity engine type UnityEngine.Material (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Material : Object { }
}
