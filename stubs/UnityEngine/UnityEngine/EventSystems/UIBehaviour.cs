// Stand-in for the Unity engine type UnityEngine.EventSystems.UIBehaviour (not the engine): only what the plug-in uses.
// The base of the UI components; the engine calls these lifecycle methods by name.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : UnityEngine.MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}
