using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Theme
{
    // A polyline across its rect, drawn as its own mesh: points are 0..1 of the rect's width and
    // height, left to right.
    public sealed class LineGraph : MaskableGraphic
    {
        public float Width = 2f;

        private readonly List<Vector2> _points = new List<Vector2>(64);

        public int Count => _points.Count;

        public void Set(List<Vector2> points)
        {
            _points.Clear();
            _points.AddRange(points);
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_points.Count < 2) return;
            Rect r = rectTransform.rect;
            var color = (Color32)this.color;
            float half = Width * 0.5f;
            Vector2 prev = At(r, _points[0]);
            for (int i = 1; i < _points.Count; i++)
            {
                Vector2 next = At(r, _points[i]);
                Vector2 d = next - prev;
                float len = d.magnitude;
                if (len > 0.0001f)
                {
                    // Each segment is a quad as wide as the line, turned to the segment; the small
                    // overlap at the joints hides the seams.
                    Vector2 n = new Vector2(-d.y, d.x) / len * half;
                    Vector2 ext = d / len * (half * 0.5f);
                    int v = vh.currentVertCount;
                    vh.AddVert(prev - ext - n, color, Vector2.zero);
                    vh.AddVert(prev - ext + n, color, Vector2.zero);
                    vh.AddVert(next + ext + n, color, Vector2.zero);
                    vh.AddVert(next + ext - n, color, Vector2.zero);
                    vh.AddTriangle(v, v + 1, v + 2);
                    vh.AddTriangle(v + 2, v + 3, v);
                }
                prev = next;
            }
        }

        private static Vector2 At(Rect r, Vector2 p)
        {
            return new Vector2(r.xMin + Mathf.Clamp01(p.x) * r.width, r.yMin + Mathf.Clamp01(p.y) * r.height);
        }
    }
}
