// Stand-in for the Unity engine type UnityEngine.UI.HorizontalOrVerticalLayoutGroup (not the engine): only what the plug-in uses.
// Children in a row (or column) spacing apart; along the row they share the room by their min, preferred and flexible
// sizes (when the group controls their size) and the alignment places the rest; across it each fills or aligns.
namespace UnityEngine.UI
{
    /// <summary>
    /// Follows the engine's row and column layout rules but has no child scale settings, so child
    /// sizes are never multiplied by local scale, matching the engine only while those settings are
    /// left off.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        internal abstract bool IsVertical { get; }

        Vector3 ChildSizes(RectTransform child, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            Vector3 s = control ? LayoutPass.Size(child, axis) : new Vector3(child.sizeDelta[axis], child.sizeDelta[axis], 0f);
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) s.z = Mathf.Max(s.z, 1f);
            return s;
        }

        internal override Vector3 CalcAlongAxis(int axis)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool across = IsVertical ^ (axis == 1);
            float min = pad, pref = pad, flex = 0f;
            var children = RectChildren();
            foreach (RectTransform child in children)
            {
                Vector3 s = ChildSizes(child, axis);
                if (across) { min = Mathf.Max(s.x + pad, min); pref = Mathf.Max(s.y + pad, pref); flex = Mathf.Max(s.z, flex); }
                else { min += s.x + spacing; pref += s.y + spacing; flex += s.z; }
            }
            if (!across && children.Count > 0) { min -= spacing; pref -= spacing; }
            return new Vector3(min, Mathf.Max(min, pref), flex);
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float align = GetAlignmentOnAxis(axis);
            var children = RectChildren();
            if (reverseArrangement) children.Reverse();
            if (IsVertical ^ (axis == 1))
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (RectTransform child in children)
                {
                    Vector3 s = ChildSizes(child, axis);
                    float space = Mathf.Clamp(inner, s.x, s.z > 0f ? size : s.y);
                    float start = GetStartOffset(axis, space);
                    if (control) SetChildAlongAxis(child, axis, start, space);
                    else SetChildAlongAxis(child, axis, start + (space - child.sizeDelta[axis]) * align, child.sizeDelta[axis]);
                }
                return;
            }
            Vector3 total = CalcAlongAxis(axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMul = 0f, surplus = size - total.y;
            if (surplus > 0f)
            {
                if (total.z == 0f) pos = GetStartOffset(axis, total.y - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexMul = surplus / total.z;
            }
            float lerp = total.x != total.y ? Mathf.Clamp01((size - total.x) / (total.y - total.x)) : 0f;
            foreach (RectTransform child in children)
            {
                Vector3 s = ChildSizes(child, axis);
                float childSize = Mathf.Lerp(s.x, s.y, lerp) + s.z * flexMul;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * align, child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }
}
