// Stand-in for the Unity engine type UnityEngine.YieldInstruction (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class YieldInstruction { }
}
