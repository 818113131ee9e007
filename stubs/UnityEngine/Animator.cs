// Stand-in for the Unity engine type UnityEngine.Animator (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
