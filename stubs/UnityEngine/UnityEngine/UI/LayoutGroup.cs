// Stand-in for the Unity engine type UnityEngine.UI.LayoutGroup (not the engine): only what the plug-in uses.
// Layout settings as data; children are not moved.
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UnityEngine.EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }
}
