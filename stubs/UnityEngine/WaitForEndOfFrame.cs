// Stand-in for the Unity engine type UnityEngine.WaitForEndOfFrame (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
