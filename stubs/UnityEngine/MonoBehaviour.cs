// Stand-in for the Unity engine type UnityEngine.MonoBehaviour (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour { }
}
