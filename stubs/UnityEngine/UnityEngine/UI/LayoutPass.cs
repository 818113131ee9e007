// Part of the stand-in for the Unity engine's UI layout (not the engine): the pass that runs layout groups and content
// size fitters. A layout runs from its root (the topmost of a chain of groups) once a frame, first the widths then the
// heights, each from the root down: a fitter sizes its rect, then a group places its children.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class LayoutPass
    {
        static int s_Frame = -1;
        static readonly HashSet<Transform> s_Done = new HashSet<Transform>();

        static T Enabled<T>(Component c) where T : Behaviour
        {
            T b = c.GetComponent<T>();
            return b != null && b.isActiveAndEnabled ? b : null;
        }

        internal static void RunFor(Transform t)
        {
            if (Time.frameCount != s_Frame) { s_Frame = Time.frameCount; s_Done.Clear(); }
            while (t.parent != null && Enabled<LayoutGroup>(t.parent) != null) t = t.parent;
            if (s_Done.Add(t)) Run(t as RectTransform);
        }

        // Every layout of the live groups and fitters, now.
        internal static void RunAll()
        {
            s_Done.Clear();
            s_Frame = Time.frameCount;
            foreach (Object o in Object.FindObjectsByType(typeof(LayoutGroup), FindObjectsSortMode.None)) RunFor(((Component)o).transform);
            foreach (Object o in Object.FindObjectsByType(typeof(ContentSizeFitter), FindObjectsSortMode.None)) RunFor(((Component)o).transform);
        }

        static void Run(RectTransform root)
        {
            if (root == null) return;
            Set(root, 0);
            Set(root, 1);
        }

        static void Set(RectTransform rt, int axis)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            ContentSizeFitter fit = Enabled<ContentSizeFitter>(rt);
            if (fit != null && (axis == 0 ? fit.horizontalFit : fit.verticalFit) == ContentSizeFitter.FitMode.PreferredSize)
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Size(rt, axis).y);
            LayoutGroup g = Enabled<LayoutGroup>(rt);
            if (g != null) g.SetChildrenAlongAxis(axis);
            foreach (Transform child in rt) Set(child as RectTransform, axis);
        }

        // A rect's min, preferred (at least min) and flexible size along an axis (x, y, z): a LayoutElement's value, where
        // set, wins; otherwise the largest that its group or text asks for.
        internal static Vector3 Size(RectTransform rt, int axis)
        {
            float min = 0f, pref = 0f, flex = 0f;
            LayoutGroup g = Enabled<LayoutGroup>(rt);
            if (g != null) { Vector3 s = g.CalcAlongAxis(axis); min = s.x; pref = s.y; flex = s.z; }
            TMPro.TMP_Text text = Enabled<TMPro.TMP_Text>(rt);
            if (text != null) pref = Mathf.Max(pref, axis == 0 ? text.preferredWidth : text.preferredHeight);
            LayoutElement le = Enabled<LayoutElement>(rt);
            if (le != null && !le.ignoreLayout)
            {
                if (axis == 1 && le.minHeight >= 0f) min = le.minHeight;
                float p = axis == 0 ? le.preferredWidth : le.preferredHeight;
                if (p >= 0f) pref = p;
                if (axis == 0 && le.flexibleWidth >= 0f) flex = le.flexibleWidth;
            }
            return new Vector3(min, Mathf.Max(min, pref), flex);
        }
    }
}
