/*
 * Wraps game widgets that may be legacy uGUI or TextMeshPro behind the small adapters Lbl, Inp and
 * Drp, and uses them in ListView to mirror a game-owned list container with our own styled rows.
 * ListView reads the source component's fields by name through El and builds a title, count,
 * optional search box, select-all row and sort segment around a scroll area. Each Tick it rebinds
 * every row when the container's children change in count or order, and relays out positions only
 * when visibility changes. Input on our controls is written into the game's filter field, dropdown
 * and toggle, and their state is read back each Tick, so the game's widgets stay the source of
 * truth.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using LanlaNia.Core;
using LanlaNia.Components;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    // Label access that works whether the game's field was a UI.Text, a TMP_Text, or something else.
    internal sealed class Lbl
    {
        private readonly Text _u;
        private readonly TMPro.TMP_Text _t;
        private Lbl(Text u, TMPro.TMP_Text t) { _u = u; _t = t; }

        public static Lbl Of(object c)
        {
            // TMP is tried before legacy Text, and the `&& tt` test uses Unity's null check, so a
            // destroyed component yields null, as does any other type.
            if (c is TMPro.TMP_Text tt && tt) return new Lbl(null, tt);
            if (c is Text tx && tx) return new Lbl(tx, null);
            return null;
        }
        public static Lbl Field(object o, string name) { return Of(El.Raw(o, name)); }
        /// <summary>
        /// Unlike Of, this prefers legacy Text over TMP, and the true argument also searches
        /// inactive children.
        /// </summary>
        public static Lbl In(Component root)
        {
            if (!root) return null;
            var tx = root.GetComponentInChildren<Text>(true);
            if (tx) return new Lbl(tx, null);
            var tp = root.GetComponentInChildren<TMPro.TMP_Text>(true);
            return tp ? new Lbl(null, tp) : null;
        }
        /// <summary>
        /// Looks only at the GameObject itself, never its children.
        /// </summary>
        public static Lbl On(GameObject go)
        {
            if (!go) return null;
            var tx = go.GetComponent<Text>();
            if (tx) return new Lbl(tx, null);
            var tp = go.GetComponent<TMPro.TMP_Text>();
            return tp ? new Lbl(null, tp) : null;
        }

        /// <summary>
        /// Unity's bool conversion makes a destroyed component count as gone even though the
        /// reference is still set.
        /// </summary>
        public bool Alive { get { return _u || _t; } }
        public string Text
        {
            // Falls back to null when neither component is alive; Color falls back to white.
            get { return _u ? _u.text : (_t ? _t.text : null); }
            set { if (_u) _u.text = value; else if (_t) _t.text = value; }
        }
        public Color Color { get { return _u ? _u.color : (_t ? _t.color : Color.white); } }
        public GameObject gameObject { get { return _u ? _u.gameObject : (_t ? _t.gameObject : null); } }
        public Transform transform { get { return _u ? _u.transform : (_t ? _t.transform : null); } }
        public T GetComponent<T>() where T : Component
        {
            var go = gameObject;
            return go ? go.GetComponent<T>() : null;
        }

        /// <summary>
        /// Lets callers write `if (lbl)` to cover both a null wrapper and a wrapper whose component
        /// was destroyed.
        /// </summary>
        public static implicit operator bool(Lbl l) { return l != null && l.Alive; }
    }

    // Text field that works whether the game used a TMP_InputField or a plain InputField.
    internal sealed class Inp
    {
        private readonly InputField _u;
        private readonly TMPro.TMP_InputField _t;
        private Inp(InputField u, TMPro.TMP_InputField t) { _u = u; _t = t; }
        public static Inp Field(object o, string name)
        {
            var raw = El.Raw(o, name);
            if (raw is TMPro.TMP_InputField t && t) return new Inp(null, t);
            if (raw is InputField u && u) return new Inp(u, null);
            return null;
        }
        /// <summary>
        /// Reads as "" rather than null when neither field is alive, and setting then does nothing.
        /// </summary>
        public string Text { get { return _u ? _u.text : (_t ? _t.text : ""); } set { if (_u) _u.text = value; else if (_t) _t.text = value; } }
        /// <summary>
        /// Both events are exposed as UnityEvent&lt;string&gt; so one listener can be added
        /// whichever kind exists; null when neither is alive.
        /// </summary>
        public UnityEvent<string> OnEndEdit { get { return _u ? (UnityEvent<string>)_u.onEndEdit : (_t ? (UnityEvent<string>)_t.onEndEdit : null); } }
        public GameObject gameObject { get { return _u ? _u.gameObject : (_t ? _t.gameObject : null); } }
        public static implicit operator bool(Inp i) { return i != null && (i._u || i._t); }
    }

    // Dropdown access that works whether the game used a TMP_Dropdown or a plain Dropdown.
    internal sealed class Drp
    {
        private readonly Dropdown _u;
        private readonly TMPro.TMP_Dropdown _t;
        private Drp(Dropdown u, TMPro.TMP_Dropdown t) { _u = u; _t = t; }
        public static Drp Field(object o, string name)
        {
            var raw = El.Raw(o, name);
            if (raw is TMPro.TMP_Dropdown t && t) return new Drp(null, t);
            if (raw is Dropdown u && u) return new Drp(u, null);
            return null;
        }
        public int Count { get { return _u ? _u.options.Count : (_t ? _t.options.Count : 0); } }
        /// <summary>
        /// Indexes options directly, so i must stay below Count.
        /// </summary>
        public string Option(int i) { return _u ? _u.options[i].text : (_t ? _t.options[i].text : ""); }
        public int Value { get { return _u ? _u.value : (_t ? _t.value : 0); } set { if (_u) _u.value = value; else if (_t) _t.value = value; } }
        public static implicit operator bool(Drp d) { return d != null && (d._u || d._t); }
    }

    // One list, drawn with our rows. The game's container is the source: we do not recreate entries.
    internal sealed class ListView
    {
        public readonly RectTransform Root;
        private readonly Transform _cont;
        private readonly ScrollBox _scroll;
        private readonly TMPro.TextMeshProUGUI _title, _count, _empty;
        private readonly float _w;
        private readonly bool _feature;
        private SearchBox _search;
        private Seg _sort;

        private RectTransform _all;
        private Image _allBox, _allTick;
        private Toggle _srcAll;
        private Inp _srcFilter;
        private Drp _srcSort;
        private bool _allOn;
        public bool Active { get { return Root.gameObject.activeSelf; } }
        public int Count { get; private set; }

        /// <summary>
        /// These three lists run in parallel by child index: the row, its last seen active state,
        /// and the transform it was bound to. They only grow.
        /// </summary>
        private readonly List<RowView> _rows = new List<RowView>(32);
        private readonly List<bool> _vis = new List<bool>(32);
        private readonly List<Transform> _bound = new List<Transform>(32);
        /// <summary>
        /// -1 is a sentinel: _children forces a rebind, _visible a relayout, and _sortShown a
        /// resync of the sort segment on the next Tick.
        /// </summary>
        private int _children = -1, _visible = -1, _sortShown = -1;

        public ListView(Transform parent, string title, Component src, float x, float y, float w, float h, bool feature = false, Transform cont = null)
        {
            _w = w;
            _feature = feature;
            Root = Ui.TL(parent, "list", x, y, w, h);
            Kit.Plate(Root, Kit.CardBox, 48);

            // An explicit container overrides the source's ListContainer field.
            _cont = cont ? cont : El.Get<Transform>(src, "ListContainer");

            _srcAll = El.Get<Toggle>(src, "SelectAllToggle");
            _srcFilter = Inp.Field(src, "FilterByText");
            _srcSort = Drp.Field(src, "SortByDropdown");
            // ReadOnly suppresses the search box, the select-all row and the sort segment below.
            bool multi = El.Flag(src, "Multiselect"), filt = El.Flag(src, "Filterable"), srt = El.Flag(src, "Sortable"), read = El.Flag(src, "ReadOnly");

            _title = Kit.Label(Root, "t", Kit.Cap, 18f, 12f, w - 120f, 22f, TMPro.TextAlignmentOptions.MidlineLeft);
            _title.fontStyle = TMPro.FontStyles.UpperCase;
            _title.text = title;
            // Right-aligned in the header: with w = 400 the label starts at x = 306.
            _count = Kit.Label(Root, "n", Kit.Muted, w - 78 - 16, 12f, 78f, 22f, TMPro.TextAlignmentOptions.MidlineRight);

            // top is the running offset for the scroll area; search adds 40 and select-all 30, so
            // with both it ends at 110.
            float top = 40f + 0f;
            if (filt && !read)
            {
                _search = new SearchBox(Root, "search", w - 36, "search");
                _search.Root.anchoredPosition = new Vector2(18f, -top);
                _search.Changed += OnFilter;
                top += 40f;
            }

            // The game's "all" toggle becomes a row we draw: box + label, with the same click.
            if (multi && !read && _srcAll)
            {
                _all = Ui.TL(Root, "all", 18f, top, w - 36f, 26f);
                var input = _all.gameObject.AddComponent<UIInputHandler>();
                ((Graphic)Ui.Img(_all, null, Palette.Clear)).raycastTarget = true;
                var box = Ui.TL(_all, "box", 0f, 4f, 18f, 18f);
                _allBox = Ui.Img(box, Skin.Sliced(18, new BoxStyle(5f, new Color(0f, 0f, 0f, 0.40f), Palette.Rgba(214, 178, 110, 0.45f), 1f), 0), Color.white);
                _allBox.type = Image.Type.Sliced;
                _allTick = Ui.Img(Ui.TL(_allBox.rectTransform, "t", 3f, 3f, 12f, 12f), Icons.Get("check"), Palette.Gold);
                _allTick.preserveAspect = true;
                _allTick.enabled = false;
                var lb = Kit.Label(_all, "l", Kit.Small, 28f, 0f, w - 36f - 28f, 26f, TMPro.TextAlignmentOptions.MidlineLeft);
                { var lbF = Lbl.Field(_srcAll.transform, "Name"); ((TMPro.TMP_Text)lb).text = Kit.Plain(lbF ? lbF.Text : ""); }
                if (lb.text.Length == 0) { var lbX = Lbl.In(_srcAll); lb.text = lbX ? lbX.Text : ""; }
                // Only the game's toggle is flipped here; our tick image follows in Tick.
                input.m_onLeftClick = (hh) => El.Clicked(() => _srcAll.isOn = !_srcAll.isOn);
                top += 30f;
            }

            float btm = 12f;
            // btm reserves 54 units at the bottom for the sort segment instead of 12, and the
            // segment needs at least one dropdown option.
            if (srt && !read && _srcSort && _srcSort.Count > 0)
            {
                _sort = new Seg(Root, "sort", new[] { "star", "sortname", "weight" }, SortClick, SortTip);
                // Anchored bottom-left, so the (16, 12) position set later is measured from the
                // bottom edge.
                _sort.Root.pivot = _sort.Root.anchorMin = _sort.Root.anchorMax = new Vector2(0, 0);
                btm = 54f;
            }

            // With h = 500, top = 110 and btm = 54 the scroll area is 336 tall.
            _scroll = new ScrollBox(Root, "scroll", w - 20f, h - top - btm, 60f);
            _scroll.Place(10f, top, w - 24f, h - top - btm, 4f);

            _empty = Kit.Label(Root, "empty", Kit.Muted, 18f, top + 20f, w - 36f, 24f, TMPro.TextAlignmentOptions.Midline);
            _empty.text = "";

            if (_sort != null)
            {
                _sort.Root.anchoredPosition = new Vector2(16f, 12f);
                _sort.SetLabels(new string[3], true);
                _sort.SetOn(_srcSort.Value);
                // The caption sits right of the segment in the same bottom band, at h - 44 from
                // the top.
                var cap = Kit.Label(Root, "sortcap", Kit.Muted, 18f + _sort.Width + 8f, h - 12f - 32f, w - 36f - _sort.Width - 8f, 32f, TMPro.TextAlignmentOptions.MidlineLeft);
                cap.text = Loc.TableSort;
            }
        }

        private readonly Tip[] _sortTips = { new Tip(), new Tip(), new Tip() };
        /// <summary>
        /// i indexes the three-entry _sortTips, so it must be 0 to 2; an index past the dropdown's
        /// options gets an empty name.
        /// </summary>
        private Tip SortTip(int i)
        {
            string n = i < _srcSort.Count ? _srcSort.Option(i) : "";
            return LanlaNia.Inv.Tips.Text(_sortTips[i], Localization.instance.Localize(n), null);
        }

        private void OnFilter(string v)
        {
            // Writes the game's filter only when it differs, and forces a relayout on the next
            // Tick.
            if (_srcFilter && _srcFilter.Text != v) _srcFilter.Text = v;
            _visible = -1;
        }

        private void SortClick(int i)
        {
            // Clearing _sortShown makes Tick reapply the dropdown's value to the segment even if
            // it did not change.
            if (_srcSort && _srcSort.Value != i) _srcSort.Value = i;
            _sortShown = -1;
        }

        // Drop only what is ours: the game owns the container and the dropdown.
        public void Reset()
        {
            // Rows are kept; resetting the sentinels makes the next Tick rebind and relayout them.
            if (_search != null) _search.Clear();
            _children = -1; _visible = -1;
        }

        public void Tick(float dt, Component owner)
        {
            // Without a container nothing is bound, laid out or scrolled.
            if (!_cont) return;

            // Rows are rebound when the child count differs from the last seen value or when a
            // child no longer matches the one its row was bound to; -1 forces the first pass.
            int children = _cont.childCount;
            bool moved = false;
            // Compares only up to the shorter of the child list and _bound, stopping at the first
            // mismatch.
            for (int i = 0; i < children && i < _bound.Count && !moved; i++) moved = _bound[i] != _cont.GetChild(i);
            if (children != _children || moved)
            {
                _children = children;
                // Rows are added to match the child count and never removed; surplus rows are
                // hidden below.
                while (_rows.Count < children)
                {
                    _rows.Add(new RowView(_scroll.Content, _w - 24f, _feature));
                    _vis.Add(false);
                    _bound.Add(null);
                }
                // Every row lets go first, so a row taking an element another row held keeps its
                // ByElement entry when that row rebinds.
                for (int i = 0; i < _rows.Count; i++) _rows[i].Release();
                for (int i = 0; i < _rows.Count; i++)
                {
                    if (i < children)
                    {
                        // The element is looked up by the type held in El.Element and passed to
                        // Bind as found.
                        var c = _cont.GetChild(i).GetComponent(El.Element);
                        _rows[i].Bind(c);
                        _bound[i] = _cont.GetChild(i);
                    }
                    else { _rows[i].Release(); _rows[i].SetShown(false); _vis[i] = false; }
                }
                _visible = -1;
            }

            // Resolve visibility cheaply every frame; rebuild positions only on change.
            bool changed = _visible < 0;
            int vis = 0;
            for (int i = 0; i < children && i < _rows.Count; i++)
            {
                bool v = _cont.GetChild(i).gameObject.activeSelf;
                if (v != _vis[i]) { _vis[i] = v; changed = true; }
                if (v) vis++;
            }

            if (changed)
            {
                _visible = vis;
                Count = vis;
                // Visible rows sit 60 apart from y = 6: three rows land at 6, 66 and 126, y ends
                // at 186 and the content height is 190.
                float y = 6f;
                int k = 0;
                for (int i = 0; i < children && i < _rows.Count; i++)
                {
                    var r = _rows[i];
                    r.SetShown(_vis[i]);
                    if (_vis[i])
                    {
                        r.Place(y);
                        // Rows still appearing get a staggered delay capped at 12 steps: the sixth
                        // visible row waits 0.15, none more than 0.36.
                        if (r.Appear < 1f) r.Delay = UnityEngine.Mathf.Min(k, 12) * 0.03f;
                        y += 60f;
                        k++;
                    }
                }
                _scroll.SetContentHeight(y + 4f);
                string ns = vis.ToString();
                // Compared first so the text is reassigned only when the number changes.
                if (_count.text != ns) _count.text = ns;
                _empty.text = vis == 0 ? Loc.TableEmpty : "";
                _empty.gameObject.SetActive(vis == 0);
            }

            // Only visible rows are ticked.
            for (int i = 0; i < children && i < _rows.Count; i++) if (_vis[i]) _rows[i].Tick(dt);

            // Sync the game's all / sort state into our controls.
            if (_srcAll && _all)
            {
                bool on = _srcAll.isOn;
                // _allOn caches the last state so the tick image is toggled only on a change.
                if (on != _allOn) { _allOn = on; _allTick.enabled = on; }
            }
            if (_sort != null && _srcSort && _srcSort.Value != _sortShown)
            {
                _sortShown = _srcSort.Value;
                _sort.SetOn(_sortShown);
            }

            _scroll.Tick(owner);
        }

        /// <summary>
        /// Hidden rows, whether filtered out or surplus, are skipped even if still selected.
        /// </summary>
        public int SelectedCount()
        {
            int n = 0;
            for (int i = 0; i < _rows.Count; i++) if (_rows[i].Shown && _rows[i].Selected) n++;
            return n;
        }

        /// <summary>
        /// into is cleared first and filled in row order until max is reached, so max 0 leaves it
        /// empty.
        /// </summary>
        public void CollectSelected(List<RowView> into, int max)
        {
            into.Clear();
            for (int i = 0; i < _rows.Count && into.Count < max; i++)
                if (_rows[i].Shown && _rows[i].Selected) into.Add(_rows[i]);
        }
    }
}
