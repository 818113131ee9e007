// Stand-in for the Unity engine type UnityEngine.UI.GraphicRaycaster (not the engine): only what the plug-in uses.
// Added to canvases so they take pointer input; no raycasts are cast.
namespace UnityEngine.UI
{
    public class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour { }
}
