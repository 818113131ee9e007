/*
 * Builds a clipped vertical scroll view with the ScrollRect's own wheel handling switched off,
 * plus a thin scrollbar placed beside it under the same parent. The scroll position is
 * Content.anchoredPosition.y, running from 0 at the top to content height minus viewport height.
 * ScrollTo, Reveal and the mouse wheel only set a target, and Tick, called each frame, eases the
 * content toward that target and then clears it. Restore and ScrollTop move the content at once,
 * and SetContentHeight clamps it.
 */
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// Vertical scroll area with a thin scrollbar and smoothed mouse-wheel scrolling.
    /// </summary>
    public sealed class ScrollBox
    {
        public readonly RectTransform Root;
        public readonly RectTransform Content;
        private readonly ScrollRect _scroll;
        private readonly RectTransform _bar;
        private Canvas _canvas;
        private float _step = 96f;
        /// <summary>
        /// -1 means no animation is pending; any value of 0 or above is the offset Tick is easing
        /// toward.
        /// </summary>
        private float _target = -1f;
        /// <summary>
        /// Last offset written by ScrollTo, Reveal or Tick; if Content later differs from it by
        /// more than half a unit, something else moved the content (such as a drag) and Tick drops
        /// the target.
        /// </summary>
        private float _set = -1f;

        public ScrollBox(Transform parent, string name, float w, float h, float step = 96f)
        {
            _step = step;

            Root = Ui.TL(parent, name, 0, 0, w, h);
            Root.gameObject.AddComponent<RectMask2D>();
            // A clear raycast target lets drags on empty parts of the viewport reach the
            // ScrollRect.
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true;

            Content = Ui.TL(Root, "content", 0, 0, w, h);

            _scroll = Root.gameObject.AddComponent<ScrollRect>();
            _scroll.content = Content;
            _scroll.viewport = Root;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = false;
            // Zero sensitivity disables ScrollRect's own wheel scrolling, so only Tick's smoothed
            // wheel handling applies.
            _scroll.scrollSensitivity = 0f;

            // The bar is created under parent beside Root rather than inside it, so Root's mask
            // does not clip it; Place keeps the two aligned.
            _bar = Ui.TL(parent, name + "bar", 0, 0, 3, h);
            Ui.Img(_bar, null, Palette.Rgba(214, 178, 110, 0.12f)).raycastTarget = true;

            RectTransform area = Ui.Stretch(Ui.Stretch(_bar, "area", 0), "thumb", 0);
            Image thumb = Ui.Img(area, null, Palette.Brass55);
            thumb.raycastTarget = true;

            Scrollbar sb = _bar.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = area;
            sb.targetGraphic = thumb;
            sb.transition = Selectable.Transition.None;
            sb.direction = Scrollbar.Direction.BottomToTop;
            _scroll.verticalScrollbar = sb;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        public void Place(float x, float y, float w, float h, float barGap = 8f)
        {
            // y is measured downward, so it is negated; the bar sits barGap to the right of the
            // viewport's right edge.
            Root.anchoredPosition = new Vector2(x, -y);
            Root.sizeDelta = new Vector2(w, h);
            Content.sizeDelta = new Vector2(w, Content.sizeDelta.y);
            _bar.anchoredPosition = new Vector2(x + w + barGap, -y);
            _bar.sizeDelta = new Vector2(3, h);
        }

        public void SetActive(bool on)
        {
            if (Root.gameObject.activeSelf == on) return;
            Root.gameObject.SetActive(on);
            _bar.gameObject.SetActive(on);
        }

        public void SetContentHeight(float h)
        {
            Content.sizeDelta = new Vector2(Content.sizeDelta.x, h);
            // Largest valid offset; e.g. content 500 in a 300 viewport gives 200, and content
            // shorter than the viewport gives 0.
            float limit = Mathf.Max(0, h - Root.sizeDelta.y);
            if (Content.anchoredPosition.y > limit) Content.anchoredPosition = new Vector2(0, limit);
        }

        public void Restore(float y)
        {
            float limit = Mathf.Max(0, Content.sizeDelta.y - Root.sizeDelta.y);
            _target = -1f;
            Content.anchoredPosition = new Vector2(0, Mathf.Clamp(y, 0, limit));
        }

        public void ScrollTop()
        {
            _target = -1f;
            Content.anchoredPosition = Vector2.zero;
        }

        public float Offset { get { return Content.anchoredPosition.y; } }
        public float Target { get { return _target; } }

        public void ScrollTo(float y)
        {
            float limit = Mathf.Max(0, Content.sizeDelta.y - Root.sizeDelta.y);
            _target = Mathf.Clamp(y, 0, limit);
            _set = Content.anchoredPosition.y;
        }

        public void Reveal(float top, float bottom, float margin = 8f)
        {
            // Measures from the pending target if there is one, so successive reveals build on
            // each other.
            float cur = _target >= 0 ? _target : Content.anchoredPosition.y;
            float v = Root.sizeDelta.y;
            float limit = Mathf.Max(0, Content.sizeDelta.y - v);
            float t = cur;
            // Aligns the item's top minus margin with the view top, or its bottom plus margin with
            // the view bottom; e.g. cur 0, view 300, item 400 to 440, margin 8 gives 448 - 300 =
            // 148.
            if (top - margin < cur) t = top - margin;
            else if (bottom + margin > cur + v) t = bottom + margin - v;
            t = Mathf.Clamp(t, 0, limit);
            if (Mathf.Abs(t - cur) < 0.5f) return;
            _target = t;
            _set = Content.anchoredPosition.y;
        }

        public void Tick(Component canvasOwner)
        {
            float off = Content.anchoredPosition.y;

            // A drift away from _set means the content was moved elsewhere, so the animation
            // yields.
            if (_target >= 0 && Mathf.Abs(off - _set) > 0.5f)
                _target = -1f;

            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0)
            {
                if (!_canvas) _canvas = canvasOwner.GetComponentInParent<Canvas>();
                Camera cam = !_canvas || _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
                if (RectTransformUtility.RectangleContainsScreenPoint(Root, ZInput.pointerPosition, cam))
                {
                    float limit = Mathf.Max(0, Content.sizeDelta.y - Root.sizeDelta.y);
                    // Each wheel notch moves at least 120; e.g. step 96 and a 300 viewport give
                    // max(96, 90, 120) = 120.
                    float page = Mathf.Max(_step, Root.sizeDelta.y * 0.3f, 120f);
                    // Positive wheel input scrolls up to a smaller offset; stacking on the
                    // existing target makes quick repeated notches add up.
                    _target = Mathf.Clamp((_target >= 0 ? _target : off) - Mathf.Sign(scroll) * page, 0, limit);
                }
            }

            if (_target < 0) return;
            // Frame-rate independent easing on unscaled time: at 60 fps each frame covers 1 -
            // e^(-0.3), about 26% of the remaining gap, and it snaps exactly once within one unit.
            float pos = Mathf.Abs(_target - off) < 1f ? _target : Mathf.Lerp(off, _target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f));
            Content.anchoredPosition = new Vector2(0, pos);
            _set = pos;
            if (pos == _target) _target = -1;
        }
    }
}
