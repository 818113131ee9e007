// Stand-in for the Unity engine type UnityEngine.EventSystems.IEventSystemHandler (not the engine): only what the plug-in uses.
// The base of the handler interfaces that ExecuteEvents sends to.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
}
