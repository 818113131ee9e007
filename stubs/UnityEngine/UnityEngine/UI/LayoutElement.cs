// Stand-in for the Unity engine type UnityEngine.UI.LayoutElement (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class LayoutElement : UnityEngine.EventSystems.UIBehaviour { }
}
