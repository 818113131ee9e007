// Stand-in for the Unity engine type UnityEngine.UI.Scrollbar (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
}
