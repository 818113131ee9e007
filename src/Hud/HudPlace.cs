using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;
// Placement helpers for element frames: the camera of a rect's root canvas, a rect's screen-px
// corner box, width and centre, and `Place`, which shifts a layer so its reference footprint lands
// on the element's resolved screen spot (or stays at its footprint centre), optionally slid toward
// the nearest screen edge.
//
// `home` is the layer's anchored position at rest; the element's offsets are relative to it.
public static class HudPlace {
		static readonly Vector3[] Corners = new Vector3[4];
		public static Camera Cam(ref Canvas cache, RectTransform rt) {
			// The canvas lookup is cached by the caller and repeated only while the cached canvas
			// is missing or destroyed.
			if (!cache) cache = rt.GetComponentInParent<Canvas>();
			var cv = cache ? cache.rootCanvas : null;
			// A null camera makes RectTransformUtility treat world positions as screen pixels,
			// which is correct for overlay canvases.
			if (!cv || cv.renderMode == RenderMode.ScreenSpaceOverlay) return null;
			return cv.worldCamera;
		}
		// corner bbox in screen px.
		public static void Grow(RectTransform rt, Camera cam, ref Vector2 lo, ref Vector2 hi) {
			// Corners is one shared static buffer, so these helpers must not run at the same time
			// as each other.
			rt.GetWorldCorners(Corners);
			for (int k = 0; k < 4; k++) {
				var s = RectTransformUtility.WorldToScreenPoint(cam, Corners[k]);
				lo = Vector2.Min(lo, s); hi = Vector2.Max(hi, s);
			}
		}
		// screen width of a rect, camera-aware.
		public static float Width(RectTransform rt, Camera cam) {
			rt.GetWorldCorners(Corners);
			// Corners 0 and 3 are the bottom-left and bottom-right, so this is the bottom edge
			// length, and it holds up under rotation.
			return (RectTransformUtility.WorldToScreenPoint(cam, Corners[3]) - RectTransformUtility.WorldToScreenPoint(cam, Corners[0])).magnitude;
		}

		public static Vector2 Center(RectTransform rt, Camera cam) {
			// The bounds start inverted so the first corner sets both.
			var lo = new Vector2(float.MaxValue, float.MaxValue); var hi = new Vector2(float.MinValue, float.MinValue);
			Grow(rt, cam, ref lo, ref hi);
			return (lo + hi) * .5f;
		}

		public static void Place(Prefs.Elem e, RectTransform layer, RectTransform reference, Camera cam, float slide, ref bool placed, float reach = -1f, Vector2 home = default) {
			// When an element is neither placed nor sliding, the layer returns to home once and
			// later calls return early.
			if (!e.Placed && slide <= 0f) { if (placed) { placed = false; layer.anchoredPosition = home; } return; }
			placed = true;
			float layerScale = layer.localScale.x;
			if (layerScale <= 0f) return;
			var lo = new Vector2(float.MaxValue, float.MaxValue); var hi = new Vector2(float.MinValue, float.MinValue);
			Grow(reference, cam, ref lo, ref hi);
			float foot = hi.x - lo.x;
			if (foot <= 0f) return;
			// This gives layer units per screen pixel: a reference 200 wide at scale 1 that covers
			// 400 px gives 0.5.
			float fitToPx = reference.rect.width * layerScale / Mathf.Max(1f, Width(reference, cam));
			var home2 = (lo + hi) * .5f;
			// With no resolved spot, the target is the footprint centre with the layer's current
			// offset removed, which is its centre at rest.
			var want = e.Resolve(out var probe) ? probe : home2 - (layer.anchoredPosition - home) / fitToPx;
			var target = want;
			if (slide > 0f) {
				// toward the nearest screen edge.
				float dl = want.x, dr = UnityEngine.Screen.width - want.x, db = UnityEngine.Screen.height - want.y, dt = want.y;
				float m = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(db, dt));
				// Ties between edges go to left, then right, then up, then down.
				var dir = m == dl ? Vector2.left : m == dr ? Vector2.right : m == db ? Vector2.up : Vector2.down;
				// without an explicit reach: the edge distance plus a bit more than the footprint.
				target = want + dir * ((reach > 0f ? reach : m + foot * 1.2f) * slide);
			}
			var d = target - home2;   // relative to the anchored centre
			// Moves under 0.1 px are skipped, so a settled layer is not written every frame.
			if (d.sqrMagnitude < .01f) return;
			layer.anchoredPosition += d * fitToPx;
		}
	}
