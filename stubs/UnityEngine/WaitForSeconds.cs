// Stand-in for the Unity engine type UnityEngine.WaitForSeconds (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class WaitForSeconds : YieldInstruction { }
}
