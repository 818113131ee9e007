// Stand-in for the Unity engine type UnityEngine.UI.CanvasScaler (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour { }
}
