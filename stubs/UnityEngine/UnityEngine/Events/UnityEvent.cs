// Stand-in for the Unity engine type UnityEngine.Events.UnityEvent (not the engine): only what the plug-in uses.
namespace UnityEngine.Events
{
    public class UnityEvent { }
}
