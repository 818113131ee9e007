// Stand-in for the Unity engine type TMPro.TMP_Text (not the engine): only what the plug-in uses.
// The text and its style are data. Nothing is drawn; the layout is estimated: a character advances half an em (a space
// a quarter, wide scripts a whole em) plus the character spacing; lines break at new lines and, when wrapping, at the
// last space before the width; a line is the font's line height plus the line spacing. From that come the preferred
// size, textInfo (characters, lines, links) and textBounds, placed in the rect by the alignment. A layout runs at
// ForceMeshUpdate, at a canvas update, or when textInfo or textBounds is read after a change.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        struct Glyph { public char c; public int src, line, link; public float x, adv; }

        static readonly List<Glyph> s_Glyphs = new List<Glyph>();
        static readonly List<float> s_LineWidth = new List<float>();
        static readonly List<string> s_LinkIds = new List<string>();
        /// <summary>
        /// A listed tag is only removed from the text, and apart from &lt;br&gt;, &lt;link&gt; and
        /// &lt;sprite&gt; none of them changes the layout: &lt;size&gt; or &lt;b&gt; leave every
        /// advance unchanged, and &lt;noparse&gt; does not stop the tags after it from being read.
        /// In TextMesh Pro these tags change size and weight, and &lt;noparse&gt; stops tag
        /// parsing.
        /// </summary>
        static readonly HashSet<string> s_Tags = new HashSet<string>
        {
            "b", "i", "u", "s", "color", "size", "link", "br", "sprite", "alpha", "mark", "font", "style", "align",
            "cspace", "line-height", "indent", "voffset", "sup", "sub", "smallcaps", "lowercase", "uppercase", "allcaps",
            "nobr", "noparse", "pos", "space", "margin", "width", "rotate", "mspace", "material", "gradient", "font-weight"
        };

        protected string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial, m_fontMaterial;
        float m_fontSize = 36f, m_fontSizeBase = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        bool m_enableAutoSizing;
        FontStyles m_fontStyle = FontStyles.Normal;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        bool m_isRichText = true;
        Vector4 m_margin;
        float m_characterSpacing, m_lineSpacing;

        bool m_layoutDirty = true;
        Rect m_laidRect;
        TMP_TextInfo m_textInfo = new TMP_TextInfo();
        Bounds m_bounds;

        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        public override void SetVerticesDirty()
        {
            m_layoutDirty = true;
            base.SetVerticesDirty();
        }

        public virtual string text { get { return m_text; } set { Set(ref m_text, value ?? ""); } }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = m_fontMaterial = null;
                SetVerticesDirty();
            }
        }

        // The font's material until one is set.
        public Material fontSharedMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; }
            set { m_sharedMaterial = value; m_fontMaterial = null; SetVerticesDirty(); }
        }

        // This text's own copy of the shared material, made on first use.
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null)
                {
                    Material shared = fontSharedMaterial;
                    if (shared == null) return null;
                    m_sharedMaterial = m_fontMaterial = new Material(shared);
                }
                return m_fontMaterial;
            }
        }

        // Auto-sizing changes the size in use, not the size that was set.
        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSizeBase = value; Set(ref m_fontSize, value); }
        }
        public float fontSizeMin { get { return m_fontSizeMin; } set { Set(ref m_fontSizeMin, value); } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { Set(ref m_fontSizeMax, value); } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { Set(ref m_enableAutoSizing, value); } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { Set(ref m_fontStyle, value); } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { Set(ref m_textAlignment, value); } }
        public TextWrappingModes textWrappingMode { get { return m_TextWrappingMode; } set { Set(ref m_TextWrappingMode, value); } }
        /// <summary>
        /// The overflow mode is stored but never read by the layout, so text is never truncated or
        /// ended with an ellipsis here, unlike TextMesh Pro.
        /// </summary>
        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { Set(ref m_overflowMode, value); } }
        public bool richText { get { return m_isRichText; } set { Set(ref m_isRichText, value); } }
        public Vector4 margin { get { return m_margin; } set { Set(ref m_margin, value); } }
        public float characterSpacing { get { return m_characterSpacing; } set { Set(ref m_characterSpacing, value); } }
        public float lineSpacing { get { return m_lineSpacing; } set { Set(ref m_lineSpacing, value); } }
        public bool extraPadding { get; set; }
        /// <summary>
        /// Setting this only stores the value, while TextMesh Pro's outlineWidth also writes the
        /// outline thickness to the font material.
        /// </summary>
        public float outlineWidth { get; set; }

        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        public TMP_TextInfo textInfo { get { Refresh(); return m_textInfo; } }
        public Bounds textBounds { get { Refresh(); return m_bounds; } }

        // The width on one unbounded line; the height when wrapped in the rect's width.
        public float preferredWidth { get { return Preferred(m_text, 0f).x; } }
        public float preferredHeight
        {
            get { return Preferred(m_text, rectTransform != null ? rectTransform.rect.width : 0f).y; }
        }

        public Vector2 GetPreferredValues(string text) { return Preferred(text, 0f); }
        public Vector2 GetPreferredValues(string text, float width, float height) { return Preferred(text, width); }

        public void SetText(string sourceText) { text = sourceText; }
        public void SetText(string sourceText, float arg0) { text = Format(sourceText, arg0, 0f, 0f); }
        public void SetText(string sourceText, float arg0, float arg1) { text = Format(sourceText, arg0, arg1, 0f); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2) { text = Format(sourceText, arg0, arg1, arg2); }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (ignoreActiveState || isActiveAndEnabled) Generate();
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            m_textInfo = new TMP_TextInfo();
            m_layoutDirty = true;
        }

        internal override void UpdateGeometry()
        {
            base.UpdateGeometry();
            if (isActiveAndEnabled) Generate();
        }

        // "{0}" takes arg0 as written, "{1:2}" takes arg1 with two decimals.
        static string Format(string f, float a0, float a1, float a2)
        {
            if (f == null) return "";
            StringBuilder sb = new StringBuilder(f.Length + 8);
            for (int i = 0; i < f.Length; i++)
            {
                char c = f[i];
                int close = c == '{' && i + 2 < f.Length ? f.IndexOf('}', i) : -1;
                if (close > i + 1 && f[i + 1] >= '0' && f[i + 1] <= '2' && (f[i + 2] == '}' || f[i + 2] == ':'))
                {
                    float v = f[i + 1] == '0' ? a0 : f[i + 1] == '1' ? a1 : a2;
                    int decimals;
                    if (f[i + 2] == ':' && int.TryParse(f.Substring(i + 3, close - i - 3), out decimals))
                        sb.Append(v.ToString("F" + decimals, CultureInfo.InvariantCulture));
                    else
                        sb.Append(v.ToString(CultureInfo.InvariantCulture));
                    i = close;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        Vector2 Preferred(string s, float width)
        {
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSizeBase;
            Vector2 v = Lay(s ?? "", size, width > 0f ? width - m_margin.x - m_margin.z : 0f);
            return new Vector2(v.x + m_margin.x + m_margin.z, v.y + m_margin.y + m_margin.w);
        }

        // Font metrics in ems: ascender, descender (below zero) and line height.
        void Metrics(out float asc, out float desc, out float line)
        {
            FaceInfo f = m_fontAsset != null ? m_fontAsset.faceInfo : default(FaceInfo);
            bool known = f.pointSize > 0f;
            asc = known ? f.ascentLine / f.pointSize : 0.8f;
            desc = known ? f.descentLine / f.pointSize : -0.2f;
            line = known ? f.lineHeight / f.pointSize : 1.2f;
        }

        static float Advance(char c)
        {
            if (c == '\n' || c == '\r') return 0f;
            if (char.IsWhiteSpace(c)) return 0.25f;
            return c >= '\u2E80' ? 1f : 0.5f;
        }

        static string TagName(string tag)
        {
            int end = tag.IndexOfAny(new[] { '=', ' ' });
            string name = (end < 0 ? tag : tag.Substring(0, end)).ToLowerInvariant();
            return name.StartsWith("/") ? name.Substring(1) : name;
        }

        static string TagValue(string tag)
        {
            int eq = tag.IndexOf('=');
            return eq < 0 ? "" : tag.Substring(eq + 1).Trim().Trim('"', '\'');
        }

        // Parses s into s_Glyphs (rich-text tags dropped; <br> breaks the line, <link> runs are numbered, a <sprite> is a
        // character one em wide) and breaks the lines; returns the width of the widest line and the height of all.
        Vector2 Lay(string s, float size, float wrap)
        {
            s_Glyphs.Clear();
            s_LineWidth.Clear();
            s_LinkIds.Clear();
            // Only the UpperCase style changes characters here. LowerCase and SmallCaps leave them
            // as written, while TextMesh Pro lowers LowerCase text and sets SmallCaps text in
            // smaller capitals.
            bool upper = (m_fontStyle & FontStyles.UpperCase) != 0;
            bool wrapping = m_TextWrappingMode != TextWrappingModes.NoWrap && wrap > 0f;
            float spacing = m_characterSpacing * size * 0.01f;
            int line = 0, lineStart = 0, link = -1;
            float x = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                float em = Advance(c);
                if (c == '<' && m_isRichText)
                {
                    int end = s.IndexOf('>', i + 1);
                    string tag = end > i + 1 ? s.Substring(i + 1, end - i - 1) : null;
                    if (tag != null && (tag[0] == '#' || s_Tags.Contains(TagName(tag))))
                    {
                        string name = TagName(tag);
                        i = end;
                        if (name == "link" && tag[0] == '/') link = -1;
                        else if (name == "link") { link = s_LinkIds.Count; s_LinkIds.Add(TagValue(tag)); }
                        if (name == "br") { c = '\n'; em = 0f; }
                        else if (name == "sprite" && tag[0] != '/') { c = '\uFFFC'; em = 1f; }
                        else continue;
                    }
                }
                if (upper) c = char.ToUpperInvariant(c);
                float adv = c == '\n' ? 0f : em * size + spacing;
                if (wrapping && !char.IsWhiteSpace(c) && x > 0f && x + adv > wrap + 0.01f)
                {
                    // The words after the last space move down; a word with no space before it breaks where it is.
                    int brk = s_Glyphs.Count;
                    for (int k = s_Glyphs.Count - 1; k > lineStart; k--)
                        if (s_Glyphs[k].c == ' ') { brk = k + 1; break; }
                    line++;
                    x = 0f;
                    for (int k = brk; k < s_Glyphs.Count; k++)
                    {
                        Glyph g = s_Glyphs[k];
                        g.line = line; g.x = x; x += g.adv;
                        s_Glyphs[k] = g;
                    }
                    lineStart = brk;
                }
                s_Glyphs.Add(new Glyph { c = c, src = i, line = line, link = link, x = x, adv = adv });
                x += adv;
                if (c == '\n') { line++; x = 0f; lineStart = s_Glyphs.Count; }
            }

            int lines = s_Glyphs.Count == 0 ? 0 : line + 1;
            float width = 0f;
            for (int l = 0; l < lines; l++) s_LineWidth.Add(0f);
            foreach (Glyph g in s_Glyphs)
                if (!char.IsWhiteSpace(g.c) && g.x + g.adv > s_LineWidth[g.line]) s_LineWidth[g.line] = g.x + g.adv;
            foreach (float w in s_LineWidth) width = Mathf.Max(width, w);

            float asc, desc, lh;
            Metrics(out asc, out desc, out lh);
            float height = lines == 0 ? 0f : (asc - desc) * size + (lines - 1) * (lh * size + m_lineSpacing * size * 0.01f);
            return new Vector2(width, height);
        }

        void Refresh()
        {
            if (!isActiveAndEnabled) return;
            if (m_layoutDirty || (rectTransform != null && rectTransform.rect != m_laidRect)) Generate();
        }

        // Lays the text out in the rect (shrinking it between the min and max size when auto-sizing) and fills textInfo
        // and textBounds.
        void Generate()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            m_laidRect = r;
            m_layoutDirty = false;
            float left = r.xMin + m_margin.x, right = r.xMax - m_margin.z;
            float top = r.yMax - m_margin.y, bottom = r.yMin + m_margin.w;

            float size = m_fontSizeBase;
            if (m_enableAutoSizing)
            {
                size = m_fontSizeMax;
                Vector2 fit = Lay(m_text, size, right - left);
                while (size > m_fontSizeMin && (fit.x > right - left + 0.01f || fit.y > top - bottom + 0.01f))
                {
                    size = Mathf.Max(m_fontSizeMin, size - 1f);
                    fit = Lay(m_text, size, right - left);
                }
            }
            m_fontSize = size;
            Vector2 laid = Lay(m_text, size, right - left);

            float asc, desc, lh;
            Metrics(out asc, out desc, out lh);
            float advance = lh * size + m_lineSpacing * size * 0.01f;
            int h = (int)m_textAlignment & 0xFF, v = (int)m_textAlignment & 0xFF00;
            float blockTop = v == 1024 ? bottom + laid.y : v == 512 || v == 4096 ? (top + bottom + laid.y) * 0.5f : top;

            TMP_TextInfo info = m_textInfo;
            int n = s_Glyphs.Count;
            if (info.characterInfo.Length < n) info.characterInfo = new TMP_CharacterInfo[n];
            if (info.lineInfo.Length < s_LineWidth.Count) info.lineInfo = new TMP_LineInfo[s_LineWidth.Count];
            if (info.linkInfo.Length < s_LinkIds.Count) info.linkInfo = new TMP_LinkInfo[s_LinkIds.Count];
            info.characterCount = n;
            info.lineCount = s_LineWidth.Count;
            info.linkCount = s_LinkIds.Count;
            // Each line gets only its descender here, and later its visible-character count.
            // TextMesh Pro also records each line's first and last character index, width and
            // other metrics.
            for (int l = 0; l < info.lineCount; l++)
                info.lineInfo[l] = new TMP_LineInfo { descender = blockTop - asc * size - l * advance + desc * size };
            for (int k = 0; k < info.linkCount; k++)
                info.linkInfo[k] = new TMP_LinkInfo { id = s_LinkIds[k], linkTextfirstCharacterIndex = -1 };

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                Glyph g = s_Glyphs[i];
                float lw = s_LineWidth[g.line];
                float x0 = h == 2 || h == 32 ? (left + right - lw) * 0.5f : h == 4 ? right - lw : left;
                float baseline = blockTop - asc * size - g.line * advance;
                TMP_CharacterInfo ci = new TMP_CharacterInfo
                {
                    character = g.c,
                    index = g.src,
                    isVisible = !char.IsWhiteSpace(g.c),
                    lineNumber = g.line,
                    ascender = baseline + asc * size,
                    descender = baseline + desc * size,
                    bottomLeft = new Vector3(x0 + g.x, baseline + desc * size),
                    topRight = new Vector3(x0 + g.x + g.adv, baseline + asc * size)
                };
                info.characterInfo[i] = ci;
                if (ci.isVisible)
                {
                    info.lineInfo[g.line].visibleCharacterCount++;
                    minX = Mathf.Min(minX, ci.bottomLeft.x); minY = Mathf.Min(minY, ci.bottomLeft.y);
                    maxX = Mathf.Max(maxX, ci.topRight.x); maxY = Mathf.Max(maxY, ci.topRight.y);
                }
                if (g.link >= 0)
                {
                    if (info.linkInfo[g.link].linkTextfirstCharacterIndex < 0) info.linkInfo[g.link].linkTextfirstCharacterIndex = i;
                    info.linkInfo[g.link].linkTextLength++;
                }
            }
            m_bounds = minX <= maxX
                ? new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f), new Vector3(maxX - minX, maxY - minY, 0f))
                : new Bounds(new Vector3(r.center.x, r.center.y, 0f), new Vector3(0f, 0f, 0f));
            TMPro_EventManager.ON_TEXT_CHANGED(this);
        }
    }
}
