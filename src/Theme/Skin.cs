/*
 * Builds and caches procedurally rasterised UI sprites on the CPU: rounded boxes with shadows and
 * borders, dashed rings, cones, wind rings, cut and crack masks, radial and soft patches, dash
 * strips and ramps. Each builder forms a string key from its arguments and returns the sprite
 * stored under it in the shared cache. On a miss it fills a Color32 array, uploads it as an RGBA32
 * texture and stores the new sprite under that key. Box, Sliced, SlicedV, Circle and Badge all go
 * through Render, which composites each pixel with Over using the Sd and Cov helpers. Ppu, Ss and
 * EdgeGamma are shared settings read at build time, and setting a new Ppu empties the cache.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;
using API = TalmeVik.API;

namespace LanlaNia.Theme
{
// Sprite cache.
public static class Skin
{
    // Shape kinds a meter's track is cut to; 0 is the plain rounded bar.
    public enum Shape { Rounded, Circle, Diamond, Tab }
    /// <summary>
    /// Every builder shares this one dictionary, so each kind uses its own key prefix ("s", "v",
    /// "dc", "cone", …) to keep its keys from colliding with another kind's.
    /// </summary>
    static readonly Dictionary<string, Sprite> Cache = HotReload.Store<Sprite>("skin");
    /// <summary>
    /// Pixels per unit passed to every Sprite.Create, multiplied by the render scale where a
    /// texture is supersampled.
    /// </summary>
    static float _ppu = 100f;
    // Supersampling factor for Box/Sliced/SlicedV renders.
    public static int Ss = 1;
    // Exponent applied to partial edge coverage; 1 leaves it linear.
    public static float EdgeGamma = 1f;
    public static float Ppu
    {
        get => _ppu;
        // Zero, negative or unchanged values are ignored. Otherwise the cache is cleared because
        // each cached sprite kept the old pixels-per-unit from its creation, and
        // API.Themes.Refresh is called afterwards.
        set { if (value == _ppu || value <= 0f) return; _ppu = value; Cache.Clear(); API.Themes.Refresh(); }
    }
    // Render the common sizes once so first use can't hitch.
    public static void Prewarm()
    {
        // One pad is used for every slot style, so a later Box call only hits these entries if it
        // passes this pad or uses a style whose own Pad is equal.
        int p = Styles.SlotHasHover.Pad;
        foreach (int d in new[] { 64, 56, 60, 44, 40, 36 })
            foreach (var s in new[] { Styles.SlotEmpty, Styles.SlotHas, Styles.SlotEq, Styles.SlotEmptyHover, Styles.SlotHasHover,
                                      Styles.SlotLockedEmpty, Styles.SlotLockedHas, Styles.SlotLockedEmptyHover, Styles.SlotLockedHasHover })
                Box(d, d, s, p);
        // Sliced entries use each style's own Pad, so they match calls that omit pad.
        foreach (int h in new[] { 24, 28, 30, 32, 36, 40, 48, 50, 64 })
        {
            Sliced(h, Styles.Panel); Sliced(h, Styles.Pill); Sliced(h, Styles.Glass78); Sliced(h, Styles.Key);
            Sliced(h, Styles.Tb); Sliced(h, Styles.TbHover);
            Sliced(h, Styles.Seg); Sliced(h, Styles.Req); Sliced(h, Styles.Chip); Sliced(h, Styles.ChipOff);
        }
    }
    /// <summary>
    /// The result is cached under its size, pad and style key, with any pad below zero replaced by
    /// the style's Pad.
    /// </summary>
    public static Sprite Box(int w, int h, BoxStyle s, int pad = -1)
    {
        if (pad < 0) pad = s.Pad;
        string k = $"{w}x{h}p{pad}:{s.Key}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        // The texture is (w + 2·pad)·Ss by (h + 2·pad)·Ss pixels, and pixels-per-unit is
        // multiplied by Ss so world size is unchanged. Example: w=64, pad=4, Ss=2 gives 144 px at
        // 200 ppu, which is 0.72 units, the same as 72 px at 100.
        var tex = Render(w * Ss, h * Ss, s, pad * Ss, Ss);
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), Ppu * Ss,
            0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }
    // SpriteDrawMode.Sliced: borders 1:1, centre stretched. For rows that specify a height.
    public static Sprite Sliced(int h, BoxStyle s, int pad = -1)
    {
        if (pad < 0) pad = s.Pad;
        string k = $"s{h}p{pad}:{s.Key}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        // Radius clamps to h/2 in the SDF. Use that, not s.Radius, or the slice borders clip.
        int rr = Mathf.CeilToInt(Mathf.Min(s.Radius, h * 0.5f));
        // The border covers the pad, the corner radius and one spare pixel, in rendered pixels.
        int inset = (pad + rr + 1) * Ss;
        // Only two corners plus a 4 px strip are rendered across, and the sliced draw mode
        // stretches that strip. Example: h=40, Radius 8, pad 4, Ss=1 gives rr=8, inset 13 and a
        // 28×48 texture.
        var tex = Render((rr * 2 + 4) * Ss, h * Ss, s, pad * Ss, Ss);
        // The vertical border is clamped so at least about two rows stay between bottom and top
        // slices on short rows. With the 48 px example, (48−2)/2=23, so 13 is kept.
        int vi = Mathf.Min(inset, (tex.height - 2) / 2);
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), Ppu * Ss,
            0, SpriteMeshType.FullRect, new Vector4(inset, vi, inset, vi));
        Cache[k] = sp;
        return sp;
    }
    // For rows whose height is the flexible dimension.
    public static Sprite SlicedV(int w, BoxStyle s, int pad = -1)
    {
        if (pad < 0) pad = s.Pad;
        string k = $"v{w}p{pad}:{s.Key}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        int rr = Mathf.CeilToInt(Mathf.Min(s.Radius, w * 0.5f));
        // This mirrors Sliced: width is rendered in full, and height is only two corners plus a 4
        // px stretchable strip.
        int h = rr * 2 + 4;
        var tex = Render(w * Ss, h * Ss, s, pad * Ss, Ss);
        // Both borders are clamped so a stretchable centre of about two pixels survives in each
        // direction.
        int vi = Mathf.Min((pad + rr + 1) * Ss, (tex.height - 2) / 2);
        int hi = Mathf.Min((pad + rr + 1) * Ss, (tex.width - 2) / 2);
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), Ppu * Ss,
            0, SpriteMeshType.FullRect, new Vector4(hi, vi, hi, vi));
        Cache[k] = sp;
        return sp;
    }
    // Fully-round Box sprite. r == d/2.
    public static Sprite Circle(int d, BoxStyle s, int pad = -1) { s.Radius = d * 0.5f; return Box(d, d, s, pad); }

    // Anti-aliased dashed ring with a stroke of `width` px.
    public static Sprite DashedCircle(int d, float width, Color color, float dash, float gap = 0f)
    {
        // The stroke, colour, dash and gap are all in the key, so each variant renders once.
        string k = $"dc{d}|{width}|{(Color32)color}|{dash}|{gap}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[d * d];
        // r is the stroke's centre line, so the outer edge of the stroke touches the texture edge.
        // Example: d=32 and width=4 give c=16 and r=14, so the stroke spans radii 12 to 16.
        float c = d * 0.5f, r = c - width * 0.5f;
        float period = dash + gap;
        for (int y = 0; y < d; y++)
        {
            int row = y * d;
            for (int x = 0; x < d; x++)
            {
                float fx = x + 0.5f - c, fy = y + 0.5f - c;
                float len = Mathf.Sqrt(fx * fx + fy * fy);
                // Coverage is 1 within half the width of the centre line and falls to 0 over the
                // next pixel. Pixels with no coverage keep the array's transparent default.
                float cov = Sat(width * 0.5f + 0.5f - Mathf.Abs(len - r));
                if (cov <= 0f) continue;
                // atan2 ∈ (-π,π] → distance along the circle, mod period
                float arc = (Mathf.Atan2(fy, fx) + Mathf.PI) * r;
                // This wraps the arc length into [0, period), so dashes repeat along the
                // circumference starting from the angle −π.
                float along = arc - Mathf.Floor(arc / period) * period;
                // The dash is fully on for 0 ≤ along ≤ dash, with half-pixel ramps at both ends to
                // anti-alias the dash ends.
                float on = Sat(dash - along + 0.5f) * Sat(along + 0.5f);
                var col = color; col.a *= cov * on;
                px[row + x] = col;
            }
        }
        var tex = new Texture2D(d, d, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // Passing true as the second Apply argument drops the CPU copy, so the pixels cannot be
        // read back from the texture afterwards.
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // Cone wedge of ±halfAngle around +y, apex at the centre: most opaque at the apex,
    // fading toward the circle edge.
    public static Sprite Cone(int size, float halfAngle, Color color)
    {
        string k = $"cone{size}|{halfAngle}|{(Color32)color}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[size * size];
        // The disc stops one pixel short of the texture edge, so its anti-aliased rim is not
        // clipped.
        float c = size * 0.5f, r = c - 1f;
        float cs = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
        for (int y = 0; y < size; y++)
        {
            int row = y * size;
            for (int x = 0; x < size; x++)
            {
                float fx = x + 0.5f - c, fy = y + 0.5f - c;
                float len = Mathf.Sqrt(fx * fx + fy * fy);
                // The centre pixel is skipped because len is used as a divisor, and pixels past
                // the radius stay transparent.
                if (len <= 0f || len > r) continue;
                float r0 = Sat(r - len + 0.5f);
                // fy/len is the cosine of the angle from +y. Its excess over cos(halfAngle) is
                // scaled by len, so the soft band at the wedge sides narrows in angle away from
                // the apex.
                float ang = Sat((fy / len - cs) * len * 0.5f + 0.5f);
                float grad = 1f - len / r;
                // Radial alpha factor: 1 at the apex (grad=1) falling to 0.35 at the rim (grad=0).
                var col = color; col.a *= r0 * ang * (0.35f + 0.65f * grad);
                px[row + x] = col;
            }
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // ---- Sail drive ----
    // Multiplier on wind speed as a function of cos(bow→wind); drops to 0 above cos 0.8.
    public static float SailFactor(float cosFrom)
    {
        // mid is 1 for a beam wind (cos 0) and 0.7 when the wind is straight ahead or astern
        // (|cos|=1).
        float mid = Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(cosFrom));
        // hi ramps from 0 at cos 0.75 to 1 at cos 0.8, which gives the cutoff. Example: cos 0.775
        // gives hi 0.5 and mid 0.7675, so the factor is about 0.384.
        float hi  = Mathf.Clamp01((cosFrom - 0.75f) / 0.05f);
        return mid * (1f - hi);
    }

    // Peak of the drive curve, found once by sampling cos over [-1, 1].
    public static float DriveMax
    {
        get
        {
            // _driveMax starts at −1, so the first read samples the curve and later reads reuse
            // the stored peak.
            if (_driveMax > 0f) return _driveMax;
            float best = 0f;
            // 2001 samples step by 0.001 from −1 to 1.
            for (int i = 0; i <= 2000; i++)
            {
                float c = -1f + i / 1000f;
                // sqrt((1−c)/2) is the sine of half the angle, so this product is the same
                // un-normalised drive that SailDrive divides.
                float f = SailFactor(c) * Mathf.Sqrt(Mathf.Clamp01((1f - c) * 0.5f));
                if (f > best) best = f;
            }
            _driveMax = best;
            return best;
        }
    }
    /// <summary>
    /// Dividing by the sampled peak puts the best heading at about 1, which is the scale WindZones'
    /// thresholds assume.
    /// </summary>
    public static float SailDrive(float cosFrom) =>
        SailFactor(cosFrom) * Mathf.Sqrt(Mathf.Clamp01((1f - cosFrom) * 0.5f)) / DriveMax;
    static float _driveMax = -1f;

    // Ring coloured by sail drive at each heading, rendered at 3× and mipmapped.
    // dead → good over the low end of the drive, blending to ideal near the peak.
    public static Sprite WindZones(int d, float width, Color dead, Color good, Color ideal)
    {
        string k = $"windzones{d}|{width}|{(Color32)dead}{(Color32)good}{(Color32)ideal}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        // The ring is drawn at three times the size and mipmapped, and ppu·3 keeps its world size
        // at d pixels.
        int S = d * 3;
        var px = new Color32[S * S];
        // The ring's centre line sits half the stroke plus 3 supersampled pixels inside the edge,
        // leaving room for the anti-aliased outer rim.
        float c = S * 0.5f, r = c - width * 3f * 0.5f - 3f;
        float half = width * 3f * 0.5f;
        for (int y = 0; y < S; y++)
        {
            int row = y * S;
            for (int x = 0; x < S; x++)
            {
                float fx = x + 0.5f - c, fy = y + 0.5f - c;
                float len = Mathf.Sqrt(fx * fx + fy * fy);
                if (len <= 0f) continue;
                float cov = Mathf.Clamp01(half + 0.5f - Mathf.Abs(len - r));
                if (cov <= 0f) continue;
                // The heading is measured from +y, texture up, so the ring's top is the wind-from
                // direction with cos=1.
                float drive = SailDrive(fy / len);
                // hi eases from 0 to 1 as drive goes from 0.86 to 0.94, blending toward the ideal
                // colour.
                float hi = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((drive - 0.86f) / 0.08f));
                // t saturates once drive reaches 1/6, so the dead-to-good blend happens only over
                // the low end.
                float t = Mathf.Clamp01(drive * 6f);
                var col = Color.Lerp(Color.Lerp(dead, good, t), ideal, hi);
                // The alpha multiplier is 0.85 where t=0. Example: drive 0.9 gives hi 0.5 and t 1,
                // so the colour is midway between good and ideal with alpha ×0.775.
                col.a *= cov * Mathf.Lerp(0.85f, Mathf.Lerp(0.55f, 1f, hi), t);
                px[row + x] = col;
            }
        }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, true)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
        tex.SetPixels32(px); tex.Apply(true, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), Ppu * 3f, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // Along a monotonic polyline: x at height ty.
    static float PathX(Vector2[] path, float ty)
    {
        // Segments are scanned in order. A segment whose end lies below ty is skipped unless it is
        // the last one, so heights past the end use the final segment, with t clamped to its end.
        for (int i = 1; i < path.Length; i++)
        {
            if (ty > path[i].y && i < path.Length - 1) continue;
            var a = path[i - 1]; var b = path[i];
            // A flat or descending segment yields its start x. Example: path
            // (0.2,0),(0.5,0.5),(0.4,1) with ty=0.75 uses the second segment at t=0.5 and returns
            // 0.45.
            float t = b.y > a.y ? Mathf.Clamp01((ty - a.y) / (b.y - a.y)) : 0f;
            return a.x + (b.x - a.x) * t;
        }
        // This is reached only for a one-point path, where the loop body never runs.
        return path[path.Length - 1].x;
    }
    /// <summary>
    /// Shared upload step for Shard and Crack: a bilinear, non-readable d×d texture, stored in the
    /// cache under key.
    /// </summary>
    static Sprite Make(string key, int d, Color32[] px)
    {
        var tex = new Texture2D(d, d, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[key] = sp;
        return sp;
    }
    // ---- Shards ----
    // White mask on one side of the cut, 1px AA along it.
    public static Sprite Shard(string id, int d, Vector2[] path, bool left)
    {
        string k = $"shard{id}{d}{(left ? "l" : "r")}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[d * d];
        for (int y = 0; y < d; y++)
        {
            // Texture rows count upward, so path height 0 maps to the top row. cx is the cut's x
            // for this row in pixels.
            float cx = PathX(path, 1f - (y + .5f) / d) * d;
            for (int x = 0; x < d; x++)
            {
                // A pixel on the chosen side of the cut is opaque, and partial pixels get a
                // one-pixel ramp. Example: cx=10.3 gives column 9 (centre 9.5) alpha 1 and column
                // 10 (centre 10.5) alpha 0.3 for the left side.
                float a = left ? Sat(cx - (x + .5f) + .5f) : Sat((x + .5f) - cx + .5f);
                px[y * d + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        return Make(k, d, px);
    }

    // ---- Crack ----
    // White mask: solid core of `width` along the path plus (glow>0) a Gaussian halo, clipped to a circle.
    public static Sprite Crack(string id, int d, Vector2[] path, float width, float glow = 0f)
    {
        string k = $"crack{id}{d}|{width}|{glow}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[d * d];
        for (int y = 0; y < d; y++)
        {
            float sy = (1f - (y + .5f) / d) * d;   // path y runs top-down
            for (int x = 0; x < d; x++)
            {
                var p = new Vector2(x + .5f, sy);
                float dist = float.MaxValue;
                // Brute force: each pixel takes the minimum squared distance to every segment, so
                // cost grows with d²·segments.
                for (int i = 1; i < path.Length; i++)
                {
                    var a = path[i - 1] * d;
                    var ab = path[i] * d - a;
                    // The projection of p onto the segment is clamped to its endpoints, so
                    // distance past the ends is measured to the end point.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                    float sq = (a + ab * t - p).sqrMagnitude;
                    if (sq < dist) dist = sq;
                }
                float dp = Mathf.Sqrt(dist);
                // The core is opaque within width/2 of the path, with a one-pixel anti-aliased
                // edge.
                float core = Sat(width * .5f + .5f - dp);
                // Gaussian halo: 1 on the path and e⁻¹ (about 0.37) at distance glow.
                float halo = glow > 0f ? Mathf.Exp(-dp * dp / (glow * glow)) : 0f;
                float cx = x + .5f - d * .5f, cy = sy - d * .5f;
                // The result is clipped to a disc of radius d/2−1.5 with a one-pixel soft rim,
                // taking the larger of core and halo inside it.
                float alpha = Mathf.Max(core, halo) * Sat(d * .5f - 1.5f - Mathf.Sqrt(cx * cx + cy * cy));
                px[y * d + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        return Make(k, d, px);
    }

    public static Sprite Radial(int d, Color color)
    {
        string k = $"rad{d}|{(Color32)color}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[d * d];
        float c = d * .5f;
        for (int y = 0; y < d; y++)
        {
            int row = y * d;
            for (int x = 0; x < d; x++)
            {
                // Distance is normalised so 1 is the inscribed circle's edge, and the corners
                // beyond it clamp to zero.
                float dx = (x + .5f - c) / c, dy = (y + .5f - c) / c;
                float f = 1f - Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                // Smoothstep gives full alpha at the centre, easing to 0 at the rim with zero
                // slope at both ends.
                f = f * f * (3f - 2f * f);
                var col = color; col.a *= f;
                px[row + x] = col;
            }
        }
        var tex = new Texture2D(d, d, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // 9-sliced soft patch: solid centre fading out over `fade` px toward the edges.
    public static Sprite Soft(int fade, Color color)
    {
        string k = $"soft{fade}|{(Color32)color}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        // The texture is the fade on each side around a 2-pixel core, so d=2·fade+2.
        int d = fade * 2 + 2;
        var px = new Color32[d * d];
        for (int y = 0; y < d; y++)
        {
            int row = y * d;
            // Subtracting 1 makes the two central rows (and, below, columns) count as distance 0,
            // so the core stays opaque.
            float dy = Mathf.Max(0f, Mathf.Abs(y + .5f - d * .5f) - 1f);
            for (int x = 0; x < d; x++)
            {
                var c = color;
                float dx = Mathf.Max(0f, Mathf.Abs(x + .5f - d * .5f) - 1f);
                float t = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / fade);
                float f = 1f - t;
                f = f * f * (3f - 2f * f);
                // Squaring the smoothstep steepens the tail of the fade.
                c.a *= f * f;
                px[row + x] = c;
            }
        }
        var tex = new Texture2D(d, d, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), Ppu,
            0, SpriteMeshType.FullRect, new Vector4(fade + 1, fade + 1, fade + 1, fade + 1));
        Cache[k] = sp;
        return sp;
    }

    public static Sprite DashLine(int dash, int gap, Color color)
    {
        // 1×N, repeat + point filtering: index 0 is always dash.
        string k = $"dl{dash}|{gap}|{(Color32)color}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        // One texel per pixel of dash plus gap, so one texture repeat is exactly one period.
        int d = dash + gap;
        var px = new Color32[d];
        for (int x = 0; x < d; x++) px[x] = x < dash ? (Color32)color : new Color32(0, 0, 0, 0);
        var tex = new Texture2D(d, 1, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, d, 1), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // 1×W linear gradient along X.
    public static Sprite HGradient(int w, Color from, Color to = default)
    {
        string k = $"hg{w}|{(Color32)from}|{(Color32)to}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[w];
        // Samples sit at pixel centres, so the end texels are not exactly from and to. Example:
        // w=4 uses t=0.125, 0.375, 0.625, 0.875. The default to is transparent black.
        for (int i = 0; i < w; i++) px[i] = (Color32)Color.LerpUnclamped(from, to, (i + 0.5f) / w);
        var tex = new Texture2D(w, 1, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, w, 1), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // 1×W veil ramp: veil = dark·fac, fac flat 1 up to `plateau`, then smootherstep → 0.
    public static Sprite Fade(int w, float dark, float plateau)
    {
        string k = $"fade{w}|{dark}|{plateau}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        var px = new Color32[w];
        for (int i = 0; i < w; i++)
        {
            float t = (i + .5f) / w;
            // lin is 0 through the plateau, then rises linearly to 1 at the far end.
            float lin = t <= plateau ? 0f : (t - plateau) / (1f - plateau);
            // Smootherstep 6t⁵−15t⁴+10t³, inverted, so fac eases from 1 to 0 with flat ends.
            // Example: w=10 and plateau 0.5 give pixel 7 t=0.75, lin 0.5 and fac 0.5, and dark·fac
            // goes to Palette.Veil.
            float fac = 1f - (lin * lin * lin * (lin * (lin * 6f - 15f) + 10f));
            px[i] = (Color32)Palette.Veil(dark * fac);
        }
        var tex = new Texture2D(w, 1, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(false, true);
        var sp = Sprite.Create(tex, new Rect(0, 0, w, 1), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // ---- CPU rasteriser ----
    // Rounded-rect SDF: drop shadows, vertical fill gradient, stripes, hatch, inset shadows and a
    // (optionally dashed) border. k is the scale factor; pad leaves room around the box for shadows.
    // post(px, w, h) runs on the finished pixels before upload.
    static Texture2D Render(int w, int h, BoxStyle s, int pad, int k, Action<Color32[], int, int> post = null)
    {
        // The pad is added on every side, so shadows can extend beyond the box.
        int tw = w + pad * 2, th = h + pad * 2;
        var px = new Color32[tw * th];
        float hx = w * 0.5f, hy = h * 0.5f;
        float cx = pad + hx, cy = pad + hy;
        // The radius is scaled by k and clamped to half the shorter side, so oversized radii give
        // pill or circle ends.
        float r = Mathf.Min(s.Radius * k, Mathf.Min(hx, hy));
        float rl = s.SquareL ? 0f : r, rr = s.SquareR ? 0f : r;
        float bw = s.BorderW * k;
        // A positive BorderBottomW overrides the bottom border width, and the inner box below is
        // reshaped to match.
        float bbw = s.BorderBottomW > 0f ? s.BorderBottomW * k : bw;
        float ihx = Mathf.Max(0f, hx - bw);
        float ihy = Mathf.Max(0f, hy - (bw + bbw) * 0.5f);
        // The inner box shrinks by top and bottom widths and shifts by half their difference,
        // putting its edges bw from the top and bbw from the bottom. Example: h=40, bw=1 and bbw=3
        // give ihy=18 and icy=cy+1.
        float icy = cy + (bbw - bw) * 0.5f;
        float irl = Mathf.Max(0f, rl - bw), irr = Mathf.Max(0f, rr - bw);
        var shadows = s.Shadows;
        int n = shadows.Length;
        bool hasFill = s.FillTop.a > 0f || s.FillBottom.a > 0f;
        bool hasBorder = s.Border.a > 0f && bw > 0f;
        Color stripe = new Color(1f, 1f, 1f, s.Stripe), hatch = new Color(217f / 255f, 183f / 255f, 109f / 255f, s.Hatch);
        bool gamma = EdgeGamma != 1f, dashed = s.Dash > 0f;
        float dashLen = s.Dash * k, period = (s.Dash + s.DashGap) * k;
        for (int y = 0; y < th; y++)
        {
            float ly = y + .5f - cy;
            float ily = y + .5f - icy;
            // t is 0 at the top edge and 1 at the bottom, since larger y is higher in texture
            // space, and it clamps in the pad.
            float t = Mathf.Clamp01((hy - ly) / h);
            Color fill = Color.LerpUnclamped(s.FillTop, s.FillBottom, t);
            int row = y * tw;
            for (int x = 0; x < tw; x++)
            {
                float lx = x + .5f - cx;
                // Each half of the box uses its own radius, so SquareL or SquareR can square just
                // one side.
                float outerR = lx < 0f ? rl : rr, innerR = lx < 0f ? irl : irr;
                float f = Sat(.5f - Sd(lx, ly, hx, hy, outerR));
                // Only partially covered edge pixels are reshaped by the exponent, and solid
                // pixels stay at 1.
                if (gamma && f > 0f && f < 1f) f = Mathf.Pow(f, EdgeGamma);
                float inner = Sat(.5f - Sd(lx, ily, ihx, ihy, innerR));
                var c = new Color(0f, 0f, 0f, 0f);
                // Iterating in reverse composites shadows[0] last, so it sits on top. Multiplying
                // by (1−f) hides outer shadows under the box, and positive X and Y shift a shadow
                // right and down.
                for (int i = n - 1; i >= 0; i--)
                {
                    var sh = shadows[i];
                    if (sh.Inset) continue;
                    float a = Cov(Sd(lx - sh.X * k, ly + sh.Y * k, hx + sh.Spread * k, hy + sh.Spread * k, outerR + sh.Spread * k), sh.Blur * k) * (1f - f);
                    if (a > 0f) Over(ref c, sh.Color, a);
                }
                if (hasFill && f > 0f) Over(ref c, fill, f);
                // A stripe is 2 of every 9 columns in unscaled pixels, counted from the box's left
                // edge. The x ≥ pad test keeps the pad columns out.
                if (s.Stripe > 0f && f > 0f && (x - pad) / k % 9 < 2 && x >= pad) Over(ref c, stripe, f);
                // The hatch forms diagonal bands, 6 on and 6 off every 12 unscaled pixels, drawn
                // only inside the inner area.
                if (s.Hatch > 0f && inner > 0f && (x + y) / k % 12 < 6) Over(ref c, hatch, inner);
                if (inner > 0f)
                    for (int i = n - 1; i >= 0; i--)
                    {
                        var sh = shadows[i];
                        if (!sh.Inset) continue;
                        // The coverage is inverted so the shadow lives just inside the inner edge,
                        // with the inner box shrunk by spread and offset like outer shadows.
                        float a = (1f - Cov(Sd(lx - sh.X * k, ily + sh.Y * k, ihx - sh.Spread * k, ihy - sh.Spread * k,
                            Mathf.Max(0f, innerR - sh.Spread * k)), sh.Blur * k)) * inner;
                        if (a > 0f) Over(ref c, sh.Color, a);
                    }
                // The border is what the outer shape covers and the inner shape does not, which
                // also gives it anti-aliased edges on both sides.
                float ring = f - inner;
                if (hasBorder && ring > 0f)
                {
                    if (dashed)
                    {
                        float ax = Mathf.Abs(lx) / hx, ay = Mathf.Abs(ly) / hy;
                        // The side is picked by the larger normalised offset. Distance along is
                        // measured bottom-to-top on left/right edges and left-to-right on
                        // top/bottom edges, in scaled pixels.
                        float along = ax > ay ? ly + hy : lx + hx;
                        if (along - Mathf.Floor(along / period) * period < dashLen) Over(ref c, s.Border, ring);
                    }
                    else Over(ref c, s.Border, ring);
                }
                px[row + x] = c;
            }
        }
        // The post hook must run here, before upload, because the texture is made non-readable.
        if (post != null) post(px, tw, th);
        // Only supersampled renders get mipmaps and trilinear filtering, to keep them smooth when
        // drawn small.
        bool mips = k > 1;
        var tex = new Texture2D(tw, th, TextureFormat.RGBA32, mips)
        { wrapMode = TextureWrapMode.Clamp, filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear };
        tex.SetPixels32(px); tex.Apply(mips, true);
        return tex;
    }

    // Box with an embedded icon centred on it, tinted; rendered at 4× and cached.
    public static Sprite Badge(int size, BoxStyle s, string icon, float iconSize, Color tint)
    {
        int pad = s.Pad;
        // The tint is keyed as its RGBA hex, so the icon, its size and the tint all separate cache
        // entries.
        string k = $"b{size}p{pad}{icon}{iconSize}{ColorUtility.ToHtmlStringRGBA(tint)}:{s.Key}";
        if (Cache.TryGetValue(k, out var cached)) return cached;
        Texture2D src = null;
        byte[] bytes = Res.Bytes("LanlaNia.Icons." + icon + ".png");
        if (bytes != null)
        {
            src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // If the bytes do not load into a texture, the temporary texture is destroyed and the
            // badge renders without an icon.
            if (!Icons.Load(src, bytes)) { UnityEngine.Object.Destroy(src); src = null; }
        }
        var tex = Render(size * 4, size * 4, s, pad * 4, 4, src == null ? null : (Action<Color32[], int, int>)((px, tw, th) =>
        {
            float side = iconSize * 4f;
            // The icon is a square of iconSize·4 pixels centred on the padded texture, and its
            // bounds are clamped to the texture.
            float ox = (tw - side) * 0.5f, oy = (th - side) * 0.5f;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(ox)), x1 = Mathf.Min(tw, Mathf.CeilToInt(ox + side));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(oy)), y1 = Mathf.Min(th, Mathf.CeilToInt(oy + side));
            float inv = 1f / side;
            for (int y = y0; y < y1; y++)
            {
                float v = (y + .5f - oy) * inv;
                if (v < 0f || v > 1f) continue;
                int row = y * tw;
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + .5f - ox) * inv;
                    if (u < 0f || u > 1f) continue;
                    // Only the icon's alpha is used, and its colour comes entirely from the tint.
                    float a = src.GetPixelBilinear(u, v).a * tint.a;
                    if (a <= 0f) continue;
                    Color under = px[row + x];
                    float outA = a + under.a * (1f - a);
                    // This is the same straight-alpha "over" as Over, applied with the icon on top
                    // of the rendered box.
                    Color col = outA > 0f ? (tint * a + under * under.a * (1f - a)) / outA : Color.clear;
                    col.a = outA;
                    px[row + x] = col;
                }
            }
        }));
        // The source icon is only needed inside the post hook, so it is released once Render
        // returns.
        if (src) UnityEngine.Object.Destroy(src);
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), Ppu * 4f,
            0, SpriteMeshType.FullRect);
        Cache[k] = sp;
        return sp;
    }

    // ---- rasteriser ----
    static float Sd(float px, float py, float hx, float hy, float r)
    {
        // Signed distance to a rounded box centred at the origin, negative inside. Example:
        // hx=hy=10 and r=2 give about −0.59 at (9,9) and −10 at (0,0).
        float qx = Mathf.Abs(px) - (hx - r), qy = Mathf.Abs(py) - (hy - r);
        float ax = qx > 0 ? qx : 0, ay = qy > 0 ? qy : 0;
        float m = qx > qy ? qx : qy;
        return Mathf.Sqrt(ax * ax + ay * ay) + (m < 0f ? m : 0f) - r;
    }
    static float Sat(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    // Signed distance → coverage; blur > 0 gives a Gaussian edge via erfc.
    static float Cov(float d, float blur) =>
        blur <= 0f ? Sat(.5f - d) : .5f * Erfc(d / (blur * 0.70710677f));
    static float Erfc(float x)                 // Abramowitz & Stegun 7.1.26
    {
        // Only |x| is approximated, and the sign is restored through erfc(−x) = 2 − erfc(x).
        float s = x < 0 ? -1f : 1f;
        x = Mathf.Abs(x);
        float t = 1f / (1f + .3275911f * x);
        float y = 1f - (((((1.0614054f * t - 1.4531521f) * t + 1.4214138f) * t - .28449672f) * t + .2548296f) * t) * Mathf.Exp(-x * x);
        return 1f - s * y;
    }

    // Straight-alpha "over": src at coverage k composited onto dst in place.
    static void Over(ref Color dst, Color src, float k)
    {
        // k scales the source alpha, so partial coverage acts as partial opacity.
        float a = src.a * k;
        float outA = a + dst.a * (1f - a);
        // If both colours are fully transparent, dst is left untouched, which avoids dividing by
        // zero.
        if (outA <= 0f) return;
        float ws = a / outA, wd = 1f - ws;
        dst.r = src.r * ws + dst.r * wd;
        dst.g = src.g * ws + dst.g * wd;
        dst.b = src.b * ws + dst.b * wd;
        dst.a = outA;
    }
}
}
