// Stand-in for the Unity engine type UnityEngine.UI.LayoutGroup (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UnityEngine.EventSystems.UIBehaviour { }
}
