// Stand-in for the Unity engine type UnityEngine.RectTransformUtility (not the engine): only what the plug-in uses.
// Screen and rect maths. Canvases here are laid out in screen pixels (a root RectTransform covers the screen), so a
// world point sits at its screen pixel with or without a camera; a screen point meets a rect where the line through it
// along the view (z) crosses the rect's plane.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, 0f), dir = Vector3.forward;
            Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
            float den = Vector3.Dot(dir, normal);
            if (Mathf.Abs(den) < 1e-6f) return false;
            worldPoint = origin + dir * (Vector3.Dot(rect.position - origin, normal) / den);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local) && rect.rect.Contains(local);
        }
    }
}
