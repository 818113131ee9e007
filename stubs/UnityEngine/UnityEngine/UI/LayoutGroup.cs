// Stand-in for the Unity engine type UnityEngine.UI.LayoutGroup (not the engine): only what the plug-in uses.
// Places its active children (those not ignoring layout) by the engine's rules; the layout it belongs to runs once a
// frame (LateUpdate) and at Canvas.ForceUpdateCanvases (LayoutPass).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UnityEngine.EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        internal RectTransform rectTransform { get { return (RectTransform)transform; } }

        // The min, preferred and flexible size of the group along an axis (x, y, z).
        internal abstract Vector3 CalcAlongAxis(int axis);
        internal abstract void SetChildrenAlongAxis(int axis);

        internal List<RectTransform> RectChildren()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                RectTransform rt = t as RectTransform;
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                LayoutElement le = rt.GetComponent<LayoutElement>();
                if (le != null && le.isActiveAndEnabled && le.ignoreLayout) continue;
                list.Add(rt);
            }
            return list;
        }

        internal float GetAlignmentOnAxis(int axis)
        {
            return axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
        }

        // Where content of the given size starts along an axis, by the alignment within the padded rect.
        internal float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        // Anchors the child to the left (or top) edge and puts it pos from there, size long.
        internal static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            Vector2 aMin = rect.anchorMin, aMax = rect.anchorMax, sd = rect.sizeDelta, ap = rect.anchoredPosition;
            aMin[axis] = aMax[axis] = axis == 0 ? 0f : 1f;
            sd[axis] = size;
            ap[axis] = axis == 0 ? pos + size * rect.pivot.x : -pos - size * (1f - rect.pivot.y);
            rect.anchorMin = aMin; rect.anchorMax = aMax; rect.sizeDelta = sd; rect.anchoredPosition = ap;
        }

        protected virtual void LateUpdate() { LayoutPass.RunFor(transform); }
    }
}
