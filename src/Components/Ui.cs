using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    // The factory-only toolkit: every rect, image and text is built here.
    public static class Ui
    {
        // The slider value at which a backplate shows its design tint.
        public const float DesignTransparency = 0.08f;

        private static int _bgSweep;

        // Eases an open/close animation along a quarter circle: opening
        // starts slow, closing starts fast.
        public static float Flip(float anim, bool open)
        {
            // Closing traces the upper-left quarter circle: at anim 0.5 it gives about 0.87, so
            // most of the travel happens early.
            if (!open)
                return Mathf.Sqrt(Mathf.Clamp01(1f - (1f - anim) * (1f - anim)));
            // Opening traces the lower-right quarter circle: at anim 0.5 it gives about 0.13, so
            // the motion builds late.
            return 1f - Mathf.Sqrt(Mathf.Clamp01(1f - anim * anim));
        }

        public static RectTransform Node(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            // Tracked so a reload can find and dispose of every object this toolkit creates.
            HotReload.Track(go);

            // worldPositionStays false keeps the local layout values instead of preserving the
            // world position under the new parent.
            rt.SetParent(parent, false);
            return rt;
        }

        // Full-bleed child, grown outward by `pad` on every side.
        public static RectTransform Stretch(Transform parent, string name, float pad = 0f)
        {
            RectTransform rt = Node(parent, name);

            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-pad, -pad);
            rt.offsetMax = new Vector2(pad, pad);

            return rt;
        }

        // Full-bleed and pivoted at (ax,ay).
        public static RectTransform Layer(Transform parent, string name, float ax, float ay)
        {
            // Stretch already returns a RectTransform; the pivot is the only change, so scaling or
            // rotation happens around (ax,ay).
            RectTransform rt = (RectTransform)Stretch(parent, name, 0f);
            rt.pivot = new Vector2(ax, ay);
            return rt;
        }

        // Anchors and pivot all at (ax,ay), then position and size.
        public static RectTransform Place(RectTransform rt, float ax, float ay,
            float x, float y, float w, float h)
        {
            Vector2 a = new Vector2(ax, ay);

            rt.anchorMin = a;
            rt.anchorMax = a;
            // Pivot equals anchor, so x and y measure from that corner or edge of the parent to
            // the same point on the child.
            rt.pivot = a;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public static RectTransform TL(Transform parent, string name,
            float left, float top, float w, float h)
            => Place(Node(parent, name), 0f, 1f, left, -top, w, h);

        public static RectTransform TR(Transform parent, string name,
            float right, float top, float w, float h)
            => Place(Node(parent, name), 1f, 1f, -right, -top, w, h);

        public static RectTransform BL(Transform parent, string name,
            float left, float bottom, float w, float h)
            => Place(Node(parent, name), 0f, 0f, left, bottom, w, h);

        public static RectTransform BR(Transform parent, string name,
            float right, float bottom, float w, float h)
            => Place(Node(parent, name), 1f, 0f, -right, bottom, w, h);

        public static RectTransform TC(Transform parent, string name,
            float dx, float top, float w, float h)
            => Place(Node(parent, name), 0.5f, 1f, dx, -top, w, h);

        public static RectTransform BC(Transform parent, string name,
            float dx, float bottom, float w, float h)
            => Place(Node(parent, name), 0.5f, 0f, dx, bottom, w, h);

        public static RectTransform Center(Transform parent, string name,
            float dx, float dy, float w, float h)
            => Place(Node(parent, name), 0.5f, 0.5f, dx, dy, w, h);

        // A plain Image. Raycasts off: lower rects must keep receiving
        // clicks and drags that land on their chrome.
        public static Image Img(RectTransform rt, Sprite sprite = null, Color? color = null)
        {
            Image img = rt.gameObject.AddComponent<Image>();

            img.sprite = sprite;
            img.color = color ?? Color.white;
            img.raycastTarget = false;
            img.preserveAspect = false;
            return img;
        }

        // A full-bleed sprite grown outward by `pad`.
        // `sliced` nine-slices the sprite instead of stretching it.
        public static Image Skinned(RectTransform host, Sprite sprite,
            int pad = 0, bool sliced = false)
        {
            Image img = Img(Stretch(host, "bg", pad), sprite, Color.white);

            if (sliced)
                img.type = Image.Type.Sliced;
            return img;
        }

        // The transparency registry. Every chrome backplate registers here,
        // and `Transparency()` repaints them all.
        private static readonly List<Bg> Bgs = new List<Bg>(64);
        private static float _transparency = -1f;

        public sealed class Bg
        {
            public Image Img;
            public RectTransform Host;
            public BoxStyle Style;
            public RoundedFill Under;
            // Sprite backplates: the child Image that shows `Shape()`
            // under the tinted sprite. Created lazily, like `Under`.
            public System.Func<Sprite> Shape;
            public Image UnderImg;

            // Hidden paints the backplate fully transparent; Mul scales its
            // alpha; Over, when not negative, replaces the slider value;
            // Tint gives its RGB.
            public bool Hidden;
            public float Mul = 1f;
            public float Over = -1f;
            public Color Tint = Color.white;
        }

        // Every 256 registrations, drops entries whose image is gone.
        private static void Sweep()
        {
            // Sweeps only once per 256 calls, so dead entries can sit in the list until then;
            // every loop over Bgs must tolerate a destroyed Img.
            if (++_bgSweep < 256)
                return;

            _bgSweep = 0;
            int kept = 0;
            // In-place compaction keeps registration order and avoids a second list.
            for (int i = 0; i < Bgs.Count; i++)
            {
                // Unity's overloaded bool is false for destroyed objects, not only for null
                // references.
                if (!Bgs[i].Img)
                    continue;

                if (kept != i)
                    Bgs[kept] = Bgs[i];
                kept++;
            }
            Bgs.RemoveRange(kept, Bgs.Count - kept);
        }

        public static Bg Register(Image img, RectTransform host, BoxStyle style)
        {
            Sweep();

            Bg bg = new Bg { Img = img, Host = host, Style = style };

            Bgs.Add(bg);
            // A negative slider means it has never been set; new backplates then keep their
            // authored color until the first Transparency call.
            if (_transparency >= 0f)
                ApplyBg(bg, _transparency);
            return bg;
        }

        public static void Retint(Bg bg)
            { if (_transparency >= 0f) ApplyBg(bg, bg.Over >= 0f ? bg.Over : _transparency); }

        // One chrome frame: a sliced skin, registered as a backplate unless
        // it is `solid`.
        public static Image Panel(RectTransform host, Sprite sprite, BoxStyle style,
            bool solid = false)
        {
            Image img = Skinned(host, sprite, style.Pad, true);

            if (solid)
                return img;

            // Registers the same way as Register but skips Sweep, so panels made here do not
            // advance the sweep counter.
            Bg bg = new Bg { Img = img, Host = host, Style = style };

            Bgs.Add(bg);
            if (_transparency >= 0f)
                ApplyBg(bg, _transparency);
            return img;
        }

        // Style swap for an already-wired panel; frees the lazy fill child,
        // which belongs to the old style.
        public static void Restyle(Image img, Sprite sprite, BoxStyle style)
        {
            img.sprite = sprite;
            // Every entry for this image is updated, and duplicates are handled too.
            for (int i = Bgs.Count - 1; i >= 0; i--)
            {
                Bg bg = Bgs[i];
                if (bg.Img != img)
                    continue;

                bg.Style = style;
                if (bg.Under)
                {
                    // The rounded fill was built for the old style's radius; dropping it lets
                    // ApplyBg rebuild it with the new style.
                    Object.Destroy(bg.Under.gameObject);
                    bg.Under = null;
                }

                if (_transparency >= 0f)
                    ApplyBg(bg, bg.Over >= 0f ? bg.Over : _transparency);
            }
        }

        // Hide/show by painting the backplate transparent rather than
        // toggling `enabled`.
        public static void HideBg(Image img, bool hidden)
        {
            for (int i = Bgs.Count - 1; i >= 0; i--)
            {
                if (Bgs[i].Img != img)
                    continue;

                Bgs[i].Hidden = hidden;
                if (_transparency >= 0f)
                    ApplyBg(Bgs[i], Bgs[i].Over >= 0f ? Bgs[i].Over : _transparency);
                // Stops at the newest match, so only one entry per image is affected here.
                return;
            }
        }

        // Repaints every registered backplate under `root` with the given
        // multiplier and tint. `over`, when not negative, replaces the
        // slider value for those backplates.
        public static void Backdrop(Transform root, float mul, Color tint,
            float over = -1f)
        {
            for (int i = Bgs.Count - 1; i >= 0; i--)
            {
                Bg bg = Bgs[i];
                // Entries whose settings already match are skipped before the hierarchy check, so
                // a repeated call costs little.
                if (!bg.Img || bg.Mul == mul && bg.Tint == tint && bg.Over == over)
                    continue;
                if (!bg.Img.transform.IsChildOf(root))
                    continue;

                bg.Mul = mul;
                bg.Tint = tint;
                bg.Over = over;
                if (_transparency >= 0f)
                    ApplyBg(bg, bg.Over >= 0f ? bg.Over : _transparency);
            }
        }

        // The transparency slider: stores the value and repaints every live
        // backplate, dropping those whose image is gone.
        public static void Transparency(float t)
        {
            // An unchanged value returns early; call Retint or Backdrop to force a repaint of
            // single entries.
            if (t == _transparency)
                return;

            _transparency = t;
            for (int i = Bgs.Count - 1; i >= 0; i--)
            {
                Bg bg = Bgs[i];
                // Walking backwards keeps RemoveAt from shifting entries that are still to be
                // visited.
                if (!bg.Img)
                    Bgs.RemoveAt(i);
                else
                    ApplyBg(bg, bg.Over >= 0f ? bg.Over : t);
            }
        }

        // At and below the design point the alpha runs linearly from 1 down
        // to the style's core alpha; above it the alpha keeps falling to 0.
        // The skin carries the part at or below the core alpha, an opaque
        // child the part above it.
        private static void ApplyBg(Bg bg, float t)
        {
            BoxStyle s = bg.Style;
            // The core alpha is the average of the style's two fill alphas; coreA 0.6 makes t 0.04
            // give a = 0.8 and t 0.28 give a = 0.4.
            float coreA = (s.FillTop.a + s.FillBottom.a) * 0.5f;
            // Above the design point the alpha falls one unit per unit of t, so with coreA 0.6 it
            // reaches 0 at t = 0.68.
            float a = t <= DesignTransparency
                ? 1f - (1f - coreA) * t / DesignTransparency
                : Mathf.Max(0f, coreA - (t - DesignTransparency));
            Color c = bg.Img.color;

            c.r = bg.Tint.r;
            c.g = bg.Tint.g;
            c.b = bg.Tint.b;
            // The skin is scaled so it reaches full alpha at the core alpha; below that a 0.3 with
            // coreA 0.6 gives a skin alpha of 0.5. A zero core alpha would divide by zero here.
            c.a = bg.Hidden ? 0f : (a < coreA ? a / coreA : 1f) * bg.Mul;
            bg.Img.color = c;

            // The opaque inside: the share of the alpha above the core alpha.
            float cov = bg.Hidden ? 0f
                : (a > coreA ? (a - coreA) / (1f - coreA) : 0f) * bg.Mul;
            if (cov <= 0f)
            {
                if (bg.Under) bg.Under.enabled = false;
                if (bg.UnderImg) bg.UnderImg.enabled = false;
                return;
            }

            // Sprite backplates: the shape sprite as the backplate's first
            // child, tinted with the style's mid fill over the stone color.
            if (bg.Shape != null)
            {
                if (!bg.UnderImg)
                {
                    RectTransform host = bg.Img.rectTransform;
                    // Parented to the host rather than the image, then matched to the image's
                    // anchors and offsets so it covers the same rect, padding included.
                    RectTransform node = Node(bg.Host, "opq");
                    node.anchorMin = host.anchorMin;
                    node.anchorMax = host.anchorMax;
                    node.offsetMin = host.offsetMin;
                    node.offsetMax = host.offsetMax;
                    // As first sibling it draws beneath the skin and every other child.
                    node.SetAsFirstSibling();
                    bg.UnderImg = Img(node, bg.Shape(), Color.white);
                    bg.UnderImg.type = Image.Type.Sliced;
                }

                // The enabled check skips a redundant write, since setting enabled marks the
                // graphic dirty.
                if (!bg.UnderImg.enabled)
                    bg.UnderImg.enabled = true;

                Color rock = new Color(0.11372549f, 0.09411765f, 0.08235294f);
                Color core = Color.Lerp(s.FillTop, s.FillBottom, 0.5f);
                // The style color is blended over the stone color by its own alpha, so the opaque
                // layer looks the same as the translucent fill over dark stone.
                Color tinted = Color.Lerp(rock, new Color(core.r, core.g, core.b, 1f), core.a);

                tinted.a = cov;
                bg.UnderImg.color = tinted;
                return;
            }

            if (!bg.Under)
            {
                RectTransform node = Stretch(bg.Host, "opq", 0f);
                node.SetAsFirstSibling();
                // White placeholders are replaced by the per-frame SetColors call below.
                bg.Under = Fill(node, s.Radius, Color.white, Color.white);
                bg.Under.raycastTarget = false;
            }

            if (!bg.Under.enabled)
                bg.Under.enabled = true;

            Color rockC = new Color(0.11372549f, 0.09411765f, 0.08235294f);
            Color topC = s.FillTop;
            Color botC = s.FillBottom;
            // Top and bottom are blended separately so the opaque layer keeps the style's vertical
            // gradient.
            Color under = Color.Lerp(rockC, new Color(topC.r, topC.g, topC.b, 1f), topC.a);

            under.a = cov;
            Color under2 = Color.Lerp(rockC, new Color(botC.r, botC.g, botC.b, 1f), botC.a);
            under2.a = cov;
            bg.Under.SetColors(under, under2);
        }

        // A square sprite placed at (ax,ay); the caller decides the color.
        public static Image Icon(Transform parent, string name, Sprite sprite,
            Color color, float ax, float ay, float x, float y, float size)
        {
            RectTransform rt = Place(Node(parent, name), ax, ay, x, y, size, size);
            return Img(rt, sprite, color);
        }

        // A rounded plate with a vertical gradient.
        public static RoundedFill Fill(RectTransform rt, float radius, Color top, Color bottom)
        {
            RoundedFill f = rt.gameObject.AddComponent<RoundedFill>();

            f.raycastTarget = false;
            f.Set(radius, top, bottom);
            return f;
        }


        // The component is added while the object is inactive, so the font
        // is set before it wakes up.
        public static TextMeshProUGUI Tmp(GameObject go, TMP_FontAsset font)
        {
            bool wasActive = go.activeSelf;

            // Deactivating first defers Awake/OnEnable, so the TextMeshPro component never starts
            // up with its default font.
            if (wasActive)
                go.SetActive(false);

            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();

            tmp.font = font;
            if (wasActive)
                go.SetActive(true);
            return tmp;
        }

        private static TextMeshProUGUI _ruler;

        // One text recipe: single line, no wrapping, rich text, no raycasts.
        public static TextMeshProUGUI Text(RectTransform rt, TextStyle style, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            TextMeshProUGUI tmp = Tmp(rt.gameObject, style.Font);

            if (style.Material != null)
                tmp.fontSharedMaterial = style.Material;
            tmp.fontSize = style.Size;
            tmp.color = style.Color;
            tmp.characterSpacing = style.Spacing;
            tmp.fontStyle = style.Upper ? FontStyles.UpperCase : FontStyles.Normal;
            tmp.alignment = align;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.richText = true;
            tmp.raycastTarget = false;
            tmp.extraPadding = true;
            return tmp;
        }

        // A label top-anchored on its baseline, in a row twice the font
        // size tall. baselineTop is down-positive from the parent top.
        public static TextMeshProUGUI Label(Transform parent, string name, TextStyle style,
            float ax, float x, float baselineTop, float width, TextAlignmentOptions? align = null)
        {
            float boxH = style.Size * 2f;
            // Asc and Desc are fractions of the font size; the row top sits Asc times Size above
            // the baseline.
            float y = baselineTop - style.Asc * style.Size;

            // Without an alignment the text follows its anchor: left, centred or right.
            return Text(Place(Node(parent, name), ax, 1f, x, -y, width, boxH), style, align
                ?? (ax == 0f ? TextAlignmentOptions.TopLeft : ax == 1f ? TextAlignmentOptions.TopRight : TextAlignmentOptions.Top));
        }

        // Baseline measured up from the parent's bottom edge.
        public static TextMeshProUGUI LabelBottom(Transform parent, string name, TextStyle style,
            float ax, float x, float baselineBottom, float width, TextAlignmentOptions align)
        {
            float boxH = style.Size * 2f;
            float y = baselineBottom - style.Desc * style.Size;

            return Text(Place(Node(parent, name), ax, 0f, x, y, width, boxH), style, align);
        }

        // The layout ruler: a never-displayed text under a disabled canvas
        // that measures for inactive components, retagged to the recipe of
        // the component it measures for.
        private static TextMeshProUGUI Ruler(TextMeshProUGUI like)
        {
            if (_ruler == null)
            {
                GameObject go = new GameObject("LanlaNia_Ruler",
                    typeof(RectTransform), typeof(Canvas));

                // Survives scene loads and is created only once; its canvas is disabled so it
                // never renders.
                Object.DontDestroyOnLoad(go);
                HotReload.Track(go);
                go.GetComponent<Canvas>().enabled = false;

                RectTransform rt = Node(go.transform, "ruler");
                // Placed far off any visible area as a second guard against showing.
                rt.anchoredPosition = new Vector2(-20000f, 20000f);

                _ruler = Tmp(rt.gameObject, like.font);
                _ruler.raycastTarget = false;
                _ruler.color = new Color(0, 0, 0, 0);
            }

            TextMeshProUGUI r = _ruler;
            // Only changed fields are written, because changing a font or material makes
            // TextMeshPro rebuild.
            if (r.font != like.font)
                r.font = like.font;

            if (like.fontSharedMaterial != null && r.fontSharedMaterial != like.fontSharedMaterial)
                r.fontSharedMaterial = like.fontSharedMaterial;

            r.fontSize = like.fontSize;
            r.characterSpacing = like.characterSpacing;
            r.fontStyle = like.fontStyle;
            r.textWrappingMode = like.textWrappingMode;
            r.richText = like.richText;
            r.extraPadding = like.extraPadding;
            return r;
        }

        // Preferred sizes are cached per (recipe, string, bounds), keyed by
        // the measured component's recipe.
        private struct MKey : System.IEquatable<MKey>
        {
            public string S; public int Font, Flags;
            public float Size, Spacing, W, H;

            public bool Equals(MKey o) => Font == o.Font && Flags == o.Flags
                && Size == o.Size && Spacing == o.Spacing && W == o.W && H == o.H
                && string.Equals(S, o.S, System.StringComparison.Ordinal);

            public override bool Equals(object o) => o is MKey k && Equals(k);

            /// <summary>
            /// Spacing is compared in Equals but left out of the hash, which is allowed: equal keys
            /// still hash the same.
            /// </summary>
            public override int GetHashCode() =>
                (((((S == null ? 0 : S.GetHashCode()) * 31 + Font) * 31 + Flags) * 31
                  + Size.GetHashCode()) * 31 + W.GetHashCode()) * 31 + H.GetHashCode();
        }

        private static readonly Dictionary<MKey, Vector2> Measured = new Dictionary<MKey, Vector2>(256);

        private static MKey Key(TextMeshProUGUI t, string s, float w, float h)
        {
            TMP_FontAsset font = t.font;

            return new MKey
            {
                S = s,
                Font = font ? font.GetInstanceID() : 0,
                Flags = (int)t.fontStyle | (int)t.textWrappingMode << 8
                    | (t.richText ? 1 : 0) << 12 | (t.extraPadding ? 1 : 0) << 13,
                Size = t.fontSize,
                Spacing = t.characterSpacing,
                W = w,
                H = h
            };
        }

        public static Vector2 Measure(TextMeshProUGUI t, string s)
            { return Measure(t, s, 0f, 0f, false); }

        public static Vector2 Measure(TextMeshProUGUI t, string s, float width, float height = 0f)
            { return Measure(t, s, width, height, true); }

        // Bounded preferred size: wraps at `width`, caps at `height`.
        static Vector2 Measure(TextMeshProUGUI t, string s, float width, float height, bool bounded)
        {
            if (s == null) s = "";

            // -1 marks an unbounded query so it can never collide with a bounded one at width or
            // height 0.
            MKey key = Key(t, s, bounded ? width : -1f, bounded ? height : -1f);
            Vector2 v;
            if (Measured.TryGetValue(key, out v))
                return v;

            // Inactive components may not lay out reliably, so the hidden ruler, given the same
            // recipe, measures for them.
            TextMeshProUGUI r = t.gameObject.activeInHierarchy ? t : (Ruler(t) ?? t);
            v = bounded ? r.GetPreferredValues(s, width, height)
                : r.GetPreferredValues(s);

            // A zero width for non-empty text is not cached, so a font that is not ready yet gets
            // measured again on the next call.
            if (v.x <= 0f && s.Length > 0)
                return v;

            // Clearing everything is a crude bound that keeps strings that change a lot from
            // growing the cache without limit.
            if (Measured.Count > 2048)
                Measured.Clear();

            Measured[key] = v;
            return v;
        }

        // Centers the title rules and diamonds on the title's rendered text
        // bounds. Returns false while the title's geometry is not ready
        // (inactive, or empty bounds), which leaves them where authored.
        public static bool AlignRules(TextMeshProUGUI title, float boxH,
            RectTransform ruleL, RectTransform ruleR, RectTransform diaL, RectTransform diaR)
        {
            if (!title.gameObject.activeInHierarchy)
                return false;

            // Forces the mesh to rebuild so textBounds matches the current text this frame.
            title.ForceMeshUpdate();

            Bounds tb = title.textBounds;
            if (tb.size.y <= 0f)
                return false;

            // The text center is carried through world space into the rules' parent frame and made
            // down-positive.
            float titleY = -((RectTransform)ruleL.parent)
                .InverseTransformPoint(title.rectTransform.TransformPoint(
                    new Vector3(0f, tb.center.y, 0f))).y;

            // The rules sit half a unit below the text center, measured down from the parent top.
            ruleL.anchoredPosition = new Vector2(ruleL.anchoredPosition.x, -(titleY - 0.5f));
            ruleR.anchoredPosition = new Vector2(ruleR.anchoredPosition.x, -(titleY - 0.5f));
            // The diamonds are placed from the box's vertical middle, which assumes they anchor at
            // the box center.
            diaL.anchoredPosition = new Vector2(diaL.anchoredPosition.x, boxH * 0.5f - titleY);
            diaR.anchoredPosition = new Vector2(diaR.anchoredPosition.x, boxH * 0.5f - titleY);
            return true;
        }

        // Covers the real canvas rect with `body`, scaled by `sc`.
        // Pure measurement + derived placement, no layout system, no
        // SetActive cycle.
        private static readonly Vector3[] CoverCorners = new Vector3[4];

        public static void Cover(RectTransform body, RectTransform canvas, float sc)
        {
            RectTransform parent = body.parent as RectTransform;
            float sx = sc;

            // The canvas corners in the parent's frame, bottom-left and
            // top-right.
            if (canvas && parent && parent != canvas)
            {
                canvas.GetWorldCorners(CoverCorners);
                Vector2 p0 = parent.InverseTransformPoint(CoverCorners[0]);
                Vector2 p1 = parent.InverseTransformPoint(CoverCorners[2]);

                // The scale is taken relative to the canvas's own scale
                // against the parent's.
                float ls = parent.lossyScale.x;
                // Keeps the body at scale sc relative to the canvas even when the parent itself is
                // scaled.
                if (ls > 0f)
                    sx *= canvas.lossyScale.x / ls;

                // Centered on the canvas rect, sized so the scaled body
                // spans it.
                body.anchoredPosition = (p0 + p1) * 0.5f - parent.rect.center;
                body.localScale = new Vector3(sx, sx, 1f);
                // The size is divided by the scale so that, after scaling, the body spans exactly
                // the canvas rect.
                body.sizeDelta = (p1 - p0) / sx;
                return;
            }

            // Directly under the canvas (or without one): the body fills the
            // parent at `sc`.
            body.anchoredPosition = Vector2.zero;
            body.localScale = new Vector3(sx, sx, 1f);
            // A zero scale would divide by zero here.
            body.sizeDelta = (parent ? parent.rect.size
                : canvas ? canvas.rect.size : Vector2.zero) / sx;
        }

        // A CanvasGroup that takes no input and blocks no raycasts.
        public static CanvasGroup Group(RectTransform rt)
        {
            CanvasGroup cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.interactable = false;
            cg.blocksRaycasts = false;
            return cg;
        }
    }
}
