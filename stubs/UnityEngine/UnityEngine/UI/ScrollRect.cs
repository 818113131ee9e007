// Stand-in for the Unity engine type UnityEngine.UI.ScrollRect (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour { }
}
