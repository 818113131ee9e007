// Stand-in for the Unity engine type UnityEngine.WaitForEndOfFrame (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class WaitForEndOfFrame : YieldInstruction { }
}
