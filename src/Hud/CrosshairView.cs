/*
 * Restyles the game's crosshair image while switched on, and puts it back when switched off. The
 * constructor saves the original sprite, size and local position, an optional "crosshair" sibling
 * graphic, and the game's static half-alpha colour, which is read through a Harmony field ref.
 * Apply(true) swaps in the themed icon, hides the sibling and the hover name, and overwrites that
 * shared colour; Apply(false) reverses each step from the saved values. Style and Follow do
 * nothing until Apply(true) has run. Follow sets a flag so that Unfollow only resets the transform
 * and alpha after something has actually moved.
 */
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Restyles the vanilla crosshair: its sprite, size, colour and variant. While
    // applied it can follow an anchor, taking its position, rotation, scale and alpha.
    // Turning it off puts back the sprite, size and half-alpha colour the game had.
    public sealed class CrosshairView
    {
        private static float Scale => HudRoot.Scale;

        private readonly global::Hud _hud;
        private readonly Sprite _sprite;
        private readonly Vector2 _size;
        private readonly Graphic _sibling;
        private readonly Color _half;
        private bool _applied;
        private readonly Vector3 _pos0;
        private CanvasGroup _group;
        private bool _moved;

        /// <summary>
        /// This is a reference to a private static field on the game's Hud type. Writing through it
        /// changes the colour for every reader of that field, not only this image, which is why the
        /// constructor saves it and Apply(false) writes it back.
        /// </summary>
        private static readonly AccessTools.FieldRef<Color> HalfAlpha =
            AccessTools.StaticFieldRefAccess<Color>(AccessTools.Field(
                typeof(global::Hud), "s_whiteHalfAlpha"));

        // The crosshair variant. Made on first use.
        private readonly Sprite[] _var = new Sprite[5];
        private int _variant = -1;

        public CrosshairView(global::Hud hud)
        {
            _hud = hud;
            var img = hud.m_crosshair;
            _sprite = img.sprite; _size = img.rectTransform.sizeDelta;
            Transform t = img.transform;
            // The sibling is looked for first as a parent named "crosshair", then as a child of
            // that name. If neither exists, _sibling stays null and Apply skips it.
            Transform p = (t.parent != null && t.parent.name == "crosshair")
                ? t.parent : t.Find("crosshair");
            _sibling = p != null ? p.GetComponent<Graphic>() : null;
            _half = HalfAlpha();
            _pos0 = img.rectTransform.localPosition;
        }

        public void Follow(RectTransform anchor, float alpha, float baseScale)
        {
            if (!_applied || !anchor) return;
            var rt = _hud.m_crosshair.rectTransform;
            // The anchor's world scale is taken relative to baseScale, which is floored at 0.0001
            // so it is never a divide by zero. For example, a lossyScale of 2 with a baseScale of
            // 1 gives a local scale of 2.
            float s = anchor.lossyScale.x / Mathf.Max(0.0001f, baseScale);
            // The anchor's rect centre is taken in its local space and turned into a world point,
            // so an anchor whose pivot is off-centre still gets the crosshair at its middle.
            var tp = (Vector3)anchor.rect.center;
            Vector3 target = anchor.TransformPoint(tp);
            if (rt.position != target) rt.position = target;
            if (rt.rotation != anchor.rotation) rt.rotation = anchor.rotation;
            if (Mathf.Abs(rt.localScale.x - s) > 0.001f) rt.localScale = new Vector3(s, s, 1f);
            // The CanvasGroup is found or added once, then cached. Fading through it leaves
            // img.color alone, since Style keeps that in step.
            if (_group == null)
                _group = rt.gameObject.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>();
            if (_group.alpha != alpha) _group.alpha = alpha;
            _moved = true;
        }

        private void Unfollow()
        {
            // The reset is skipped unless Follow has run since the last one.
            if (!_moved) return;
            _moved = false;
            var rt = _hud.m_crosshair.rectTransform;
            // Position goes back to the value saved in the constructor, while rotation and scale
            // are simply set to identity and one.
            rt.localPosition = _pos0; rt.localRotation = Quaternion.identity; rt.localScale = Vector3.one;
            if (_group) _group.alpha = 1f;
        }

        public void Style(int v)
        {
            // The colour is kept in step every pass, so the picked accent wins over
            // whatever colour was written to the crosshair since.
            if (_applied)
            {
                var img = _hud.m_crosshair;
                Color cur = img.color;
                Color c = Prefs.Crosshair.TryAccent(out var a) ? a : Color.white;
                // Only RGB is compared and replaced, so any alpha already on the image is kept.
                if (cur.r != c.r || cur.g != c.g || cur.b != c.b)
                    img.color = new Color(c.r, c.g, c.b, cur.a);
            }

            // Only on a change of variant.
            if (!_applied || v == _variant) return;
            _variant = v;
            // A v of 0 or less, or 5 or more, uses the themed icon; 1 to 4 use a generated sprite.
            _hud.m_crosshair.sprite = v <= 0 || v >= _var.Length
                ? Icons.Get("crosshair") : Make(v);
        }

        // Generated rather than drawn, with the soft edge built into the alpha:
        //  1 dot, 2 plus, 3 circle, 4 corner brackets.
        private Sprite Make(int kind)
        {
            if (_var[kind] != null) return _var[kind];
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The centre is 31.5 so that shapes are symmetric across the 64 pixel grid,
                    // which has no single middle pixel.
                    float dx = x - 31.5f, dy = y - 31.5f;
                    float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // distance from the edge, <= 0 inside
                    float d;
                    // For the dot, d is a signed distance with radius 5. The plus is the union of
                    // two bars 2.8 wide whose arms run from 6 to 17 out from the centre. The
                    // circle is a ring of radius 14, 3.6 thick.
                    if (kind == 1) d = r - 5f;
                    else if (kind == 2) d = Mathf.Min(
                        Mathf.Max(ay - 1.4f, Mathf.Max(6f - ax, ax - 17f)),
                        Mathf.Max(ax - 1.4f, Mathf.Max(6f - ay, ay - 17f)));
                    else if (kind == 3) d = Mathf.Abs(r - 14f) - 1.8f;
                    else
                    {
                        // Strokes sit 15 from the centre with a half-thickness of 1.5 and run from
                        // 8 to 16.5 along the other axis. One vertical and one horizontal stroke
                        // meet near each corner, forming the brackets.
                        float S = 15f, G = 1.5f, B = 8f, L = 16.5f;
                        d = Mathf.Min(
                            Mathf.Max(Mathf.Abs(ax - S) - G, Mathf.Max(B - ay, ay - L)),
                            Mathf.Max(Mathf.Abs(ay - S) - G, Mathf.Max(B - ax, ax - L)));
                    }
                    // Alpha is 0.5 - d clamped: fully opaque at d <= -0.5, clear at d >= 0.5, and
                    // 127 on the edge itself where d = 0.
                    px[y * 64 + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(0.5f - d) * 255f));
                }
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.SetPixels32(px); t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp; t.Apply(false);
            return _var[kind] = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
        }

        public void Apply(bool on)
        {
            // A repeated call with the same value does nothing.
            if (_applied == on) return;
            _applied = on;
            var img = _hud.m_crosshair;
            var hover = _hud.m_hoverName;
            if (on)
            {
                // Because the next line replaces the sprite, resetting _variant makes the next
                // Style call reapply the variant even when v has not changed.
                _variant = -1; // back to the picked one, not a stale variant
                img.sprite = Icons.Get("crosshair");
                img.rectTransform.sizeDelta = new Vector2(30f * Scale, 30f * Scale);
                if (_sibling) _sibling.enabled = false;
                hover.enabled = false;
                HalfAlpha() = new Color(1f, 1f, 1f, 0.85f);
            }
            else
            {
                // Transform and alpha are reset before the original sprite and size go back.
                Unfollow();
                img.sprite = _sprite;
                img.rectTransform.sizeDelta = _size;
                if (_sibling) _sibling.enabled = true;
                hover.enabled = true;
                HalfAlpha() = _half;
            }
        }
    }
}
