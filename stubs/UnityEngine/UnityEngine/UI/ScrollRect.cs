// Stand-in for the Unity engine type UnityEngine.UI.ScrollRect (not the engine): only what the plug-in uses.
// Settings are data (no drag or inertia is simulated); the normalized position is computed from where the content
// sits in the viewport.
namespace UnityEngine.UI
{
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { AutoHide = 1 }

        static readonly Vector3[] s_Corners = new Vector3[4];

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        // 1 at the top, 0 at the bottom; content no taller than the view reads 1 when its bottom is not below the view's.
        public float verticalNormalizedPosition
        {
            get
            {
                RectTransform view = viewport != null ? viewport : (RectTransform)transform;
                Rect v = view.rect;
                if (content == null) return 0f;
                content.GetWorldCorners(s_Corners);
                float lo = float.MaxValue, hi = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    float y = view.InverseTransformPoint(s_Corners[i]).y;
                    lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                }
                if (hi - lo <= v.height) return v.yMin > lo ? 1f : 0f;
                return (v.yMin - lo) / (hi - lo - v.height);
            }
        }

        // No velocity is kept, so there is nothing to stop.
        public void StopMovement() { }
    }
}
