// Stand-in for the Unity engine type UnityEngine.UI.Mask (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Mask : UnityEngine.EventSystems.UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
