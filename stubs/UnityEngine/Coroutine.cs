// Stand-in for the Unity engine type UnityEngine.Coroutine (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Coroutine : YieldInstruction { }
}
