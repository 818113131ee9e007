/*
 * Draws animated dashed arcs from a focused station to nearby containers, with a flat ring around
 * each container. Tick takes the player and picks a focus transform: a hovered crafting station or
 * table, optionally a fuelled smelter, fireplace or cooking station, or else the open table. It
 * asks Stock.Nearby for containers around a point above that focus and binds each one to a pooled
 * Link of three LineRenderers. Links fade in while bound and fade out otherwise. Shared materials
 * and the root object are created lazily on the first Get, and Tick scrolls their dash textures.
 */
using System.Collections.Generic;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Inv;

namespace LanlaNia.Hud
{
    public static class ChestLinks
    {
        // Procedural, no art assets. Two overlaid LineRenderers: a wide soft additive glow
        // and a thin bright core, both textured with dashes, so scrolling the texture offset
        // marches lit segments. The ring is a third, closed line.
        private const int Points = 24, RingPoints = 24;
        /// <summary>
        /// Fade units per second, so a full fade-in takes about 0.31 s and a full fade-out about
        /// 0.42 s.
        /// </summary>
        private const float FadeIn = 3.2f, FadeOut = 2.4f;
        private static GameObject _root;
        private static Material _dashGlow, _dashCore, _ring;
        private static float _phase;
        /// <summary>
        /// Hover cache: the last hovered object, the smelter setting when it was checked, and the
        /// station found for it, which may be null.
        /// </summary>
        private static GameObject _hob;
        private static Transform _hobStation;
        private static bool _hobFeed;

        /// <summary>
        /// Shader.Find returns null for an unknown name, so each ?? falls through to the next
        /// candidate, ending in shaders that plain Unity builds always have.
        /// </summary>
        private static Shader FindShader(bool additive)
        {
            Shader sh = additive
                ? (Shader.Find("Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"))
                : (Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
            return sh ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        }

        /// <summary>
        /// Builds a white texture whose alpha holds one dash per horizontal repeat and fades toward
        /// the top and bottom rows; colour comes from the material and the line gradient.
        /// </summary>
        private static Texture2D Dash(int w, int h, float duty, float soft, float across)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] cs = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // v is 0 on the centre row and near 1 at the edges; the across exponent controls
                // how fast the dash thins off-centre.
                float v = Mathf.Abs((y + 0.5f) / h - 0.5f) * 2f;
                float across2 = Mathf.Clamp01(1f - Mathf.Pow(v, across));
                for (int x = 0; x < w; x++)
                {
                    // Distance from the dash centre at duty/2 of the width, normalised so the dash
                    // spans u < 1. Example: w=64, duty=0.40, x=40 gives |0.633-0.2|/0.2 > 1, which
                    // clamps to alpha 0, so that pixel lies in the gap.
                    float u = Mathf.Abs((x + 0.5f) / w - duty * 0.5f) / (duty * 0.5f);
                    float d = Mathf.Clamp01(1f - Mathf.Pow(Mathf.Clamp01(u), soft));
                    cs[y * w + x] = new Color32(255, 255, 255, (byte)(d * across2 * 255));
                }
            }
            t.SetPixels32(cs);
            // Repeat wrapping lets the tiled line and the ever-growing scroll offset cycle through
            // the dashes.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.Apply();
            return t;
        }

        private static Material Make(Texture2D tex, float scale, bool additive)
        {
            Material m = new Material(FindShader(additive));
            if (tex != null) { m.mainTexture = tex; m.mainTextureScale = new Vector2(scale, 1f); }
            // Legacy particle shaders double _TintColor, so mid-grey leaves the texture and vertex
            // colours unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.color = Color.white;
            return m;
        }

        /// <summary>
        /// Idempotent: the null check on _root stops the materials being built twice.
        /// </summary>
        private static void Init()
        {
            if (_root != null) return;
            _root = new GameObject("LanlaNia_ChestLinks");
            global::LanlaNia.Core.HotReload.Track(_root);
            Object.DontDestroyOnLoad(_root);
            _dashGlow = Make(Dash(64, 16, 0.55f, 1.2f, 1.4f), 2.6f, true);
            _dashCore = Make(Dash(64, 16, 0.40f, 2.2f, 2.4f), 2.6f, false);
            _ring = Make(null, 1f, false);
        }

        private static LineRenderer Line(string name, Material m, int points, float width, bool loop)
        {
            GameObject go = new GameObject(name);
            global::LanlaNia.Core.HotReload.Track(go);
            go.transform.SetParent(_root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = m;
            lr.positionCount = points;
            lr.useWorldSpace = true;
            // Arcs tile the dash texture so its spacing stays fixed whatever the arc length.
            lr.textureMode = loop ? LineTextureMode.Stretch : LineTextureMode.Tile;
            // a closed loop lies flat; the arc faces the camera
            lr.alignment = loop ? LineAlignment.TransformZ : LineAlignment.View;
            // Tipping the object 90° about X makes TransformZ alignment face up, so the ring is
            // drawn flat in the XZ plane where RingBuf places its points.
            if (loop) go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.loop = loop;
            lr.widthMultiplier = width;
            lr.numCapVertices = 4;
            // The line starts hidden; Tick enables it after its first positions and colours are
            // set.
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Painted holds the reveal value last drawn, and -1 forces a rebuild. Active is set anew
        /// each tick. To and Radius come from Measure.
        /// </summary>
        private sealed class Link { public LineRenderer Glow, Core, Ring; public Container Target; public Vector3 From, To; public float Radius, Fade, Painted; public bool Active; }
        private static readonly List<Link> Links = new List<Link>(16);
        /// <summary>
        /// Scratch buffers shared by every link; their lengths must match Points and RingPoints.
        /// </summary>
        private static readonly Vector3[] Buf = new Vector3[24], RingBuf = new Vector3[24];

        /// <summary>
        /// Tick only calls this with i equal to Links.Count, so it always appends a new link. Init
        /// must run first because Line parents to _root.
        /// </summary>
        private static Link Get(int i)
        {
            if (i < Links.Count) return Links[i];
            Init();
            Link l = new Link
            {
                Glow = Line("glow", _dashGlow, Points, 0.13f, false),
                Core = Line("core", _dashCore, Points, 0.045f, false),
                Ring = Line("ring", _ring, RingPoints, 0.03f, true),
            };
            Links.Add(l);
            return l;
        }

        private static readonly GradientColorKey[] ColorKeys = new GradientColorKey[2];
        /// <summary>
        /// Zero alpha at both ends with a flat top between 18% and 82%, so each arc fades in at the
        /// station and out at the container.
        /// </summary>
        private static readonly GradientAlphaKey[] AlphaKeys =
        {
            new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(1f, 0.82f), new GradientAlphaKey(0f, 1f),
        };
        private static readonly Gradient Grad = new Gradient();
        // Alpha is rebaked into a reused gradient only when it changes.
        private static void Paint(LineRenderer lr, Color c, float a)
        {
            ColorKeys[0] = new GradientColorKey(c, 0f);
            ColorKeys[1] = new GradientColorKey(c, 1f);
            // The end keys stay 0 and the middle keys become a, for example a 0.85*t core at t=0.5
            // peaks at 0.425.
            for (int k = 0; k < 4; k++) AlphaKeys[k].alpha = (k == 0 || k == 3 ? 0f : 1f) * a;
            Grad.SetKeys(ColorKeys, AlphaKeys);
            lr.colorGradient = Grad;
        }

        // A chest's size varies, so the link anchors at its visible mesh bounds,
        // not a fixed height.
        private static void Measure(Link l, Container c)
        {
            Renderer[] rs = c.GetComponentsInChildren<Renderer>();
            bool any = false;
            Bounds b = new Bounds(c.transform.position, Vector3.zero);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                // Only enabled mesh renderers count, so particles or hidden parts do not inflate
                // the bounds.
                if (!r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // The bounds are seeded from the first renderer rather than the pivot, so a pivot
                // outside the mesh does not stretch them.
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // With no mesh, a 1 m cube centred half a metre above the pivot is used instead.
            if (!any) b = new Bounds(c.transform.position + Vector3.up * 0.5f, new Vector3(1f, 1f, 1f));
            Vector3 tp = b.center;
            l.To = new Vector3(tp.x, tp.y, tp.z);
            // Enclose the chest with a margin.
            l.Radius = Mathf.Max(b.extents.x, b.extents.z) * 1.12f + 0.1f;
        }

        public static void Tick(Player player)
        {
            Transform focus = null;
            // When any gate fails, focus stays null and every link fades out, but phase and fades
            // keep advancing.
            if (Plugin.Active && Plugin.ChestLinks.Value && Stock.On && !global::Hud.IsUserHidden())
            {
                // Reuse the cached station while the hovered object and the smelter setting are unchanged.
                GameObject hover = player.GetHoverObject();
                // Unity's bool conversion treats a destroyed hover object as false.
                if (hover && hover == _hob && Plugin.Smelters.Value == _hobFeed) focus = _hobStation;
                else if (hover)
                {
                    // Caches the result, even when no station is found.
                    CraftingStation cs = hover.GetComponentInParent<CraftingStation>();
                    focus = cs ? cs.transform : EpicLoot.TableAt(hover);
                    if (!focus && Plugin.Smelters.Value)
                    {
                        Smelter sm = hover.GetComponentInParent<Smelter>();
                        // Refillable fireplaces and fuelled cooking stations count like smelters.
                        Fireplace fp = sm ? null : hover.GetComponentInParent<Fireplace>();
                        CookingStation ck = sm || fp ? null : hover.GetComponentInParent<CookingStation>();
                        // Priority is smelter, then a refillable fireplace without infinite fuel,
                        // then a cooking station that uses fuel.
                        focus = sm ? sm.transform
                            : fp && fp.m_canRefill && !fp.m_infiniteFuel ? fp.transform
                            : ck && ck.m_useFuel ? ck.transform : null;
                    }
                    _hob = hover; _hobFeed = Plugin.Smelters.Value; _hobStation = focus;
                }
                // Otherwise the open crafting table anchors the links.
                if (!focus) focus = EpicLoot.OpenTable();
            }
            // Dash phase advances with real time so motion is steady at any frame rate.
            float dt = Time.deltaTime;
            _phase += dt * 1.7f;
            // The materials are null until the first link is created.
            if (_dashGlow != null)
            {
                _dashGlow.mainTextureOffset = new Vector2(-_phase, 0f);
                _dashCore.mainTextureOffset = new Vector2(-_phase, 0f);
                // shared brightness pulse for both dash materials
                float pulse = 0.85f + Mathf.Sin(Time.time * 2.2f) * 0.15f;
                _dashCore.color = new Color(pulse, pulse, pulse, 1f);
                _dashGlow.color = new Color(pulse, pulse, pulse, 1f);
            }
            // Links are cleared here and re-marked below. Any that stay unmarked fade out.
            for (int i = 0; i < Links.Count; i++) Links[i].Active = false;

            if (focus)
            {
                // Arcs start 0.8 m above the focus pivot.
                Vector3 from = focus.position + Vector3.up * 0.8f;
                List<Container> near = Stock.Nearby(from);
                for (int i = 0; i < near.Count; i++)
                {
                    Container c = near[i];
                    if (Docks.Is(c)) continue;
                    Link l = null;
                    // A link already on this container keeps its fade, so one that is fading out
                    // turns back without restarting.
                    for (int k = 0; k < Links.Count; k++) if (Links[k].Target == c) { l = Links[k]; break; }
                    // Otherwise an inactive, fully faded link is recycled. If there is none, the
                    // pool grows, with no upper bound.
                    if (l == null) { for (int k = 0; k < Links.Count; k++) if (!Links[k].Active && Links[k].Fade <= 0f) { l = Links[k]; l.Target = c; l.Fade = 0f; break; } }
                    if (l == null) { l = Get(Links.Count); l.Target = c; l.Fade = 0f; }
                    // re-measure only a link idle long enough to have faded out
                    if (!l.Active && l.Fade <= 0f) Measure(l, c);
                    l.Active = true;
                    // A moved start point sets Painted to -1, forcing the arc to be rebuilt even
                    // at full reveal.
                    if (l.From != from) l.Painted = -1f;
                    l.From = from;
                }
            }

            for (int i = 0; i < Links.Count; i++)
            {
                Link l = Links[i];
                float target = l.Active ? 1f : 0f;
                // Inactive and fully faded: nothing left to animate.
                if (l.Fade == target && target == 0f)
                {
                    // Hide once when fully faded out, not every tick.
                    if (l.Glow.enabled) { l.Glow.enabled = false; l.Core.enabled = false; l.Ring.enabled = false; l.Target = null; }
                    continue;
                }
                l.Fade = Mathf.MoveTowards(l.Fade, target, dt * (l.Active ? FadeIn : FadeOut));
                // Ease-out reveal.
                float t = 1f - (1f - l.Fade) * (1f - l.Fade);
                // Arc geometry and gradients are rebuilt only while the reveal value or the arc's start changes. Once
                // fully faded in, only the ring and widths update each tick.
                bool repaint = t != l.Painted;
                if (repaint)
                {
                    float dist = Vector3.Distance(l.From, l.To);
                    // The Bézier control point sits above the midpoint. For dist 5 it is 1.0 m up,
                    // which puts the curve's apex 0.5 m up.
                    Vector3 mid = (l.From + l.To) * 0.5f + Vector3.up * (0.4f + dist * 0.12f);
                    for (int k = 0; k < Points; k++)
                    {
                        // De Casteljau sampling with q running from 0 to t, so a partial reveal
                        // draws only the first part of the arc, growing from the station.
                        float q = (k / (float)(Points - 1)) * t;
                        Vector3 pa = Vector3.Lerp(l.From, mid, q);
                        Vector3 pb = Vector3.Lerp(mid, l.To, q);
                        Buf[k] = Vector3.Lerp(pa, pb, q);
                    }
                    l.Glow.SetPositions(Buf);
                    l.Core.SetPositions(Buf);
                }
                // Breathing pulse: ring radius and line widths swell and contract.
                float beat = Mathf.Sin(Time.time * 2.2f + i * 1.3f);
                float radius = l.Radius + beat * 0.025f;
                l.Glow.widthMultiplier = 0.13f + beat * 0.025f;
                l.Core.widthMultiplier = 0.045f + beat * 0.008f;
                for (int k = 0; k < RingPoints; k++)
                {
                    float a = k * Mathf.PI * 2f / RingPoints;
                    RingBuf[k] = l.To + new Vector3(Mathf.Cos(a) * radius * t, 0f, Mathf.Sin(a) * radius * t);
                }
                l.Ring.SetPositions(RingBuf);
                if (repaint)
                {
                    l.Painted = t;
                    // The ring stays invisible until t reaches 0.6, then reaches full strength at
                    // t = 1; for example t = 0.8 gives 0.5.
                    float ringA = Mathf.Clamp01((t - 0.6f) / 0.4f);
                    Paint(l.Glow, Palette.Hex(0xc9932e, 1f), 0.22f * t);
                    Paint(l.Core, Palette.Gold, 0.85f * t);
                    Paint(l.Ring, Palette.Brass, 0.75f * ringA);
                }
                if (!l.Glow.enabled) { l.Glow.enabled = true; l.Core.enabled = true; l.Ring.enabled = true; }
            }
        }
    }
}
