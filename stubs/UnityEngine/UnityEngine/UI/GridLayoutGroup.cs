// Stand-in for the Unity engine type UnityEngine.UI.GridLayoutGroup (not the engine): only what the plug-in uses.
// Children in cells of cellSize, row by row from the upper left, in a fixed number of columns (or as many as fit).
namespace UnityEngine.UI
{
    /// <summary>
    /// Lays out children like the engine's grid, except that only the horizontal start axis and a
    /// fixed column count are named here; the default constraint of 0, which the engine calls
    /// Flexible, fits as many columns as the width allows.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis { Horizontal = 0 }
        public enum Constraint { FixedColumnCount = 1 }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Mathf.Max(1, constraintCount);
            float width = rectTransform.rect.size.x;
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        internal override Vector3 CalcAlongAxis(int axis)
        {
            int count = RectChildren().Count;
            if (axis == 0)
            {
                bool fixedCols = constraint == Constraint.FixedColumnCount;
                int minCols = fixedCols ? constraintCount : 1;
                int prefCols = fixedCols ? constraintCount : Mathf.CeilToInt(Mathf.Sqrt(count));
                return new Vector3(padding.horizontal + (cellSize.x + spacing.x) * minCols - spacing.x,
                    padding.horizontal + (cellSize.x + spacing.x) * prefCols - spacing.x, 0f);
            }
            int rows = Mathf.CeilToInt(count / (float)Columns(count));
            float h = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
            return new Vector3(h, h, 0f);
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            var children = RectChildren();
            int count = children.Count;
            if (count == 0) return;
            int cols = Mathf.Min(Columns(count), count);
            int rows = Mathf.CeilToInt(count / (float)cols);
            float required = axis == 0 ? cols * cellSize.x + (cols - 1) * spacing.x : rows * cellSize.y + (rows - 1) * spacing.y;
            float start = GetStartOffset(axis, required);
            for (int i = 0; i < count; i++)
            {
                int cell = axis == 0 ? i % cols : i / cols;
                SetChildAlongAxis(children[i], axis, start + (cellSize[axis] + spacing[axis]) * cell, cellSize[axis]);
            }
        }
    }
}
