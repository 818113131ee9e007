// Stand-in for the Unity engine type UnityEngine.LODGroup (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class LODGroup : Component { }
}
