// Stand-in for the Unity engine type UnityEngine.UI.LayoutElement (not the engine): only what the plug-in uses.
// Layout hints as data (-1 means unset); no layout pass reads them.
namespace UnityEngine.UI
{
    public class LayoutElement : UnityEngine.EventSystems.UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }
}
