// Stand-in for the Unity engine type UnityEngine.UI.GraphicRaycaster (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour { }
}
