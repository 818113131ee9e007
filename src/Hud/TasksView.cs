using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanlaNia.Components.Ui;

namespace LanlaNia.Hud
{
    // Mirrors the game's task list: each profession's objectives, with their progress counts.
    public sealed class TasksView
    {
        const float W = 360f;

        const float Pad = 14f;

        const float TitleH = 24f;

        const float LineH = 20f;

        // Text starts where the mark is, so the list reads as a column instead of two unrelated ragged ones.
        const float TextX = 34f;

        const float CountRoom = 8f;

        const float GroupGap = 8f;

        const float Gap = 12f;

        const float Poll = 0.2f;

        struct Group
        {
            public string Name;

            public float X;

            public float Y;
        }

        struct Item
        {
            public string Text;

            public string Count;

            public bool Done;

            public float X;

            public float Y;

            public int Group;
        }

        readonly RectTransform _box;

        readonly Transform _left;

        readonly Transform _right;

        readonly CanvasGroup _group;

        // Which column the box hangs in: 0 left, 1 the right column, 2 right-aligned in the left column once the
        // minimap is placed.
        int _side = -1;

        readonly List<TextMeshProUGUI> _titles = new List<TextMeshProUGUI>(4);

        readonly List<TextMeshProUGUI> _texts = new List<TextMeshProUGUI>(8);

        readonly List<TextMeshProUGUI> _counts = new List<TextMeshProUGUI>(8);

        readonly List<Image> _marks = new List<Image>(8);

        readonly List<Group> _groups = new List<Group>(4);

        readonly List<Item> _items = new List<Item>(8);

        readonly List<TextMeshProUGUI> _objectives = new List<TextMeshProUGUI>(8);

        readonly List<TextMeshProUGUI> _progress = new List<TextMeshProUGUI>(8);

        readonly List<RectTransform> _checks = new List<RectTransform>(8);

        float _poll;

        int _hash;

        // Own metrics: the game's rows are not laid out by us, so their height has to be measured, not solved for.
        float _h;

        float _k;

        bool _shown;

        bool _again;

        float _bottom = float.NaN;

        public TasksView(Transform parent, Transform right)
        {
            _left = parent;
            _right = right;
            _box = TL(parent, "tasks", 32f, 0f, W, 40f);
            _group = Components.Ui.Group(_box);
            _group.alpha = 0f;

            Panel(_box, Skin.Sliced(44, Styles.Card, -1), Styles.Card, false);
            _box.gameObject.SetActive(false);
        }

        public bool Active => _k > 0f;

        // A pinned instance sits where its owner is, so it reports zero height and stacks nothing.
        public bool Free { get; set; }

        public RectTransform Box => _box;

        /// <summary>
        /// The reported height eases with the fade, so the panels stacked below slide instead of
        /// jumping. A free instance reports zero.
        /// </summary>
        public float Height => _k > 0f && !Free ? (_h + Gap) * _k : 0f;

        public void Tick(RectTransform source, float bottom, bool right, float dt)
        {
            bool live = source && source.gameObject.activeInHierarchy;
            if (live)
            {
                _poll -= dt;
                // Reads at once while hidden, so the box can open without waiting out the poll.
                if (_poll <= 0f || !_shown)
                {
                    _poll = Poll;
                    Read(source);
                }
            }

            // Opens only when the source is live and at least one profession heading was found.
            float open = live && _groups.Count > 0 ? 1f : 0f;
            if (_k != open)
            {
                _k = Mathf.MoveTowards(_k, open, dt * 6f);
                // Alpha eases in quadratically, so it trails the height: at _k 0.5 the alpha is
                // 0.25.
                float e = _k * _k;
                if (_group.alpha != e)
                {
                    _group.alpha = e;
                }

                bool shown = _k > 0f;
                if (_box.gameObject.activeSelf != shown)
                {
                    _box.gameObject.SetActive(shown);
                }

                _shown = shown;
            }

            if (_k <= 0f)
            {
                return;
            }

            // Drawn while it is hidden, but it needs the height to find its place on the screen at all.
            if (_again && _box.gameObject.activeInHierarchy)
            {
                _again = false;
                Rebuild();
            }

            if (Free)
            {
                return;
            }

            // 0 means left, 1 means the right column, and 2 means right-aligned in the left parent
            // once the minimap is placed.
            int side = right ? Core.Prefs.Minimap.Placed ? 2 : 1 : 0;
            if (side != _side)
            {
                _side = side;
                // Resetting the cached bottom forces the position to be rewritten after a
                // reparent.
                _bottom = float.NaN;
                _box.SetParent(side == 1 ? _right : _left, false);
                var a = right ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                _box.anchorMax = _box.anchorMin = _box.pivot = a;
            }

            if (_bottom != bottom)
            {
                _bottom = bottom;
                // Rounded to whole units so the text does not shimmer between pixels.
                _box.anchoredPosition = new Vector2(right ? -42f : 32f, -Mathf.Round(bottom + Gap));
            }
        }

        void Read(RectTransform src)
        {
            _objectives.Clear();
            _progress.Clear();
            _checks.Clear();
            _groups.Clear();
            _items.Clear();

            // Positions matter as much as texts: the game's numbers split one profession's objectives in two.
            int hash = 17;
            // Only active children are read, so stale rows the game hid are ignored.
            int n = src.childCount;
            for (int i = 0; i < n; i++)
            {
                Transform t = src.GetChild(i);
                if (!t.gameObject.activeSelf)
                {
                    continue;
                }

                switch (t.name)
                {
                    case "Profession":
                        TextMeshProUGUI g = t.GetComponent<TextMeshProUGUI>();
                        Vector2 gp = ((RectTransform)t).anchoredPosition;
                        _groups.Add(new Group { Name = g.text, X = gp.x, Y = gp.y });
                        hash = hash * 31 + g.text.GetHashCode();
                        break;

                    case "Objective":
                        _objectives.Add(t.GetComponent<TextMeshProUGUI>());
                        break;

                    case "Progress":
                        _progress.Add(t.GetComponent<TextMeshProUGUI>());
                        break;

                    case "TaskCheck":
                        _checks.Add((RectTransform)t);
                        break;
                }
            }

            // Each objective belongs to the nearest profession heading above it in the same column.
            int m = Mathf.Min(_objectives.Count, Mathf.Min(_progress.Count, _checks.Count));
            for (int i = 0; i < m; i++)
            {
                TextMeshProUGUI o = _objectives[i];
                var at = _checks[i].anchoredPosition;
                int group = -1;
                float best = float.MaxValue;
                for (int j = 0; j < _groups.Count; j++)
                {
                    Group g = _groups[j];
                    // A heading counts only if it is within 2 units horizontally and at or above
                    // the check, since y grows upward. Objectives with no such heading are
                    // skipped.
                    if (Mathf.Abs(g.X - at.x) > 2f || g.Y < at.y)
                    {
                        continue;
                    }

                    if (g.Y - at.y < best)
                    {
                        best = g.Y - at.y;
                        group = j;
                    }
                }

                if (group < 0)
                {
                    continue;
                }

                // The game draws a finished objective dimmed.
                bool done = o.color.r < .8f;
                _items.Add(new Item { Text = o.text, Count = _progress[i].text, Done = done, X = at.x, Y = at.y, Group = group });
                hash = hash * 31 + o.text.GetHashCode();
                hash = hash * 31 + _progress[i].text.GetHashCode();
                hash = hash * 31 + (done ? 1 : 0);
            }

            // An unchanged hash skips the rebuild once shown, but a hash collision would also
            // leave the box stale until something else changes.
            if (hash == _hash && _shown)
            {
                return;
            }

            _hash = hash;
            Rebuild();
        }

        /// <summary>
        /// Labels are pooled by index and reused across rebuilds; surplus ones are hidden at the
        /// end of Rebuild rather than destroyed.
        /// </summary>
        TextMeshProUGUI Make(List<TextMeshProUGUI> pool, int i, TextStyle style, float ax, bool wrap, TextAlignmentOptions align)
        {
            if (i < pool.Count)
            {
                return pool[i];
            }

            TextMeshProUGUI t = Label(_box, "t", style, ax, 0f, 0f, 100f, align);
            if (wrap)
            {
                t.textWrappingMode = TextWrappingModes.Normal;
            }

            pool.Add(t);
            return t;
        }

        static void Put(TextMeshProUGUI t, TextStyle s, float ax, float x, float top, float lineH, float w)
        {
            RectTransform rt = t.rectTransform;

            // Anchored on its own cap rather than its box: the mark is one glyph, and the box spans the font's
            // whole ascent, so centring the box centres the glyph's cap height under the first line instead.
            float baseline = top + (lineH - s.Size * 1.3f) * .5f + s.Baseline(1.3f);
            // The same ax anchors the label horizontally, so 0 pins it left and 1 pins it right
            // with a negative x inset.
            rt.anchorMax = rt.anchorMin = new Vector2(ax, 1f);
            rt.pivot = new Vector2(ax, 1f);
            rt.anchoredPosition = new Vector2(x, -(baseline - s.Asc * s.Size));
            rt.sizeDelta = new Vector2(w, s.Size * 3f);
        }

        void Rebuild()
        {
            float top = Gap;
            int gi = 0;
            int ii = 0;
            TextStyle ts = TextStyles.TaskTitle;
            TextStyle tsText = TextStyles.TaskText;
            TextStyle tsCount = TextStyles.TaskCount;
            for (int g = 0; g < _groups.Count; g++)
            {
                // Headings with no matched objectives are skipped entirely, so no empty titles
                // appear.
                int n = 0;
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Group == g)
                    {
                        n++;
                    }
                }

                if (n == 0)
                {
                    continue;
                }

                TextMeshProUGUI title = Make(_titles, gi, ts, 0f, false, TextAlignmentOptions.TopLeft);
                title.gameObject.SetActive(true);
                if (title.text != _groups[g].Name)
                {
                    title.text = _groups[g].Name;
                }

                Put(title, ts, 0f, Pad, top, TitleH, W - Pad * 2f);
                gi++;
                top += TitleH;

                for (int i = 0; i < _items.Count; i++)
                {
                    Item it = _items[i];
                    if (it.Group != g)
                    {
                        continue;
                    }

                    TextMeshProUGUI line = Make(_texts, ii, tsText, 0f, true, TextAlignmentOptions.TopLeft);
                    TextMeshProUGUI co = Make(_counts, ii, tsCount, 1f, false, TextAlignmentOptions.TopRight);

                    if (ii >= _marks.Count)
                    {
                        Image mk = Icon(_box, "m", null, Color.white, 0f, 1f, 0f, 0f, Gap);
                        mk.preserveAspect = true;
                        _marks.Add(mk);
                    }

                    Image mark = _marks[ii];
                    line.gameObject.SetActive(true);
                    co.gameObject.SetActive(true);
                    mark.gameObject.SetActive(true);

                    co.text = it.Count;
                    co.color = it.Done ? Palette.Moss : Palette.Gold;
                    co.ForceMeshUpdate();
                    // The count is measured first, because the objective text gets whatever width
                    // is left. For a 360-wide box and a 30-wide count, that leaves 360 - 34 - 14 -
                    // 30 - 8 = 274.
                    float countW = co.GetPreferredValues(it.Count).x + 6f;

                    // Wraps to what the count leaves, and grows to fit the wrap.
                    float textW = W - TextX - 14f - countW - 8f;
                    line.text = it.Text;
                    line.color = it.Done ? Palette.Ash : Palette.Parchment;
                    // The height is opened to 2000 while measuring, so the wrap height is not
                    // clipped by the previous size.
                    line.rectTransform.sizeDelta = new Vector2(textW, 2000f);
                    line.ForceMeshUpdate();
                    float textH = line.GetPreferredValues(it.Text, textW, 0f).y;
                    // A row is never shorter than one line; wrapped text pushes the following rows
                    // down.
                    float rowH = Mathf.Max(LineH, textH + 4f);

                    Put(line, tsText, 0f, TextX, top, LineH, textW);
                    line.rectTransform.sizeDelta = new Vector2(textW, textH + 4f);
                    Put(co, tsCount, 1f, -14f, top, LineH, countW);

                    mark.sprite = Icons.Get(it.Done ? "check" : "dot");
                    mark.color = it.Done ? Palette.Moss : Palette.Brass;
                    RectTransform mt = mark.rectTransform;
                    mt.anchorMax = mt.anchorMin = new Vector2(0f, 1f);
                    mt.pivot = new Vector2(.5f, .5f);
                    // The mark is centred in the gap left of the text column, at 14 + (34 - 20) /
                    // 2 = 21 from the left edge.
                    mt.anchoredPosition = new Vector2(Pad + (TextX - LineH) * .5f, -(top + LineH * .5f));

                    top += rowH;
                    ii++;
                }

                top += GroupGap;
            }

            for (int i = gi; i < _titles.Count; i++)
            {
                _titles[i].gameObject.SetActive(false);
            }

            for (int i = ii; i < _texts.Count; i++)
            {
                _texts[i].gameObject.SetActive(false);
                _counts[i].gameObject.SetActive(false);
            }

            for (int i = ii; i < _marks.Count; i++)
            {
                _marks[i].gameObject.SetActive(false);
            }

            _again = !_box.gameObject.activeInHierarchy;
            // The trailing group gap is taken back and bottom padding added, so the card ends just
            // below the last row.
            _h = top - GroupGap + Pad - 2f;
            _box.sizeDelta = new Vector2(W, _h);
        }
    }
}
