// Stand-in for the Unity engine type UnityEngine.UI.GridLayoutGroup (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis { Horizontal = 0 }
        public enum Constraint { FixedColumnCount = 1 }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }
}
