// Stand-in for the Unity engine type UnityEngine.EventSystems.UIBehaviour (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : UnityEngine.MonoBehaviour { }
}
