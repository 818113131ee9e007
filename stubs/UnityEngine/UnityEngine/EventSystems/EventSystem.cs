// Stand-in for the Unity engine type UnityEngine.EventSystems.EventSystem (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour { }
}
