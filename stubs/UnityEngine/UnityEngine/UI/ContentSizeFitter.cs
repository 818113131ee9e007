// Stand-in for the Unity engine type UnityEngine.UI.ContentSizeFitter (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour { }
}
