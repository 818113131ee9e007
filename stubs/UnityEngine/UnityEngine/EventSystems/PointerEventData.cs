// Stand-in for the Unity engine type UnityEngine.EventSystems.PointerEventData (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
}
