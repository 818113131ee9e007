/*
 * A dark dropdown field: clicking it opens a popup with a search box and a scrollable list of
 * rows, filtered by a case-insensitive substring match on the typed query. Rows come from
 * EditTarget entries reached through an index map (Bind), or from a plain name array (BindNames),
 * which wins whenever it is set. Opening the list or changing its data sets a dirty flag, and
 * Refill rebuilds every row. The owner must call Tick each frame to run the fade, re-dock a hosted
 * popup, refill and close on outside clicks. Picking a row closes the list and reports its real
 * index through OnPick.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Loc = LanlaNia.Core.Loc;

namespace LanlaNia.Hud
{
    /// <summary>
    /// A dark select that opens beneath its field. Clicking the field shows the full list of
    /// elements, and a short field above it narrows that list as the player types.
    /// </summary>
    public sealed class ElementSelect
    {
        public const float H = 34f;
        const float RowH = 30f;
        /// <summary>
        /// Caps the visible list height at 7 × 30 = 210 pixels; taller content scrolls.
        /// </summary>
        const int MaxRows = 7;
        /// <summary>
        /// Height of a row that carries a hint line, and also the top offset that leaves room for
        /// the search box above the list.
        /// </summary>
        const float NoteH = 46f;

        /// <summary>
        /// Shared by every instance and built once, by the first constructor that finds them null.
        /// </summary>
        static TextStyle _name, _item, _note;

        /// <summary>
        /// Receives the real index: a value from the map for EditTarget lists, or a position in the
        /// name array.
        /// </summary>
        public System.Action<int> OnPick;

        private readonly RectTransform _root;
        private readonly RectTransform _pop;
        private readonly Image _bg, _chev;
        private readonly TextMeshProUGUI _label;
        private readonly SearchBox _search;
        private readonly ScrollBox _scroll;
        private readonly TextMeshProUGUI _empty;
        private readonly List<GameObject> _rows = new List<GameObject>(16);
        private readonly float _w;
        private readonly RectTransform _host;

        private EditTarget[] _all;
        /// <summary>
        /// Positions in this list give the display order, and its values index into _all.
        /// </summary>
        private List<int> _map;
        private int _current;
        // A screen catalogue has no EditTarget; only its names and current index.
        private string[] _names;

        private Sprite _normal, _hot;
        private readonly static BoxStyle Solid = new BoxStyle(10f, Palette.Rgba(0x1d, 0x18, 0x15), Palette.Rgba(0x13, 0x0f, 0x0c), Palette.BrassLine32, 1f);
        private CanvasGroup _popGroup;
        /// <summary>
        /// _popY is the popup's top offset under the field; _t is the open animation's progress
        /// from 0 to 1.
        /// </summary>
        private float _popY, _t;
        private bool _hover, _open, _dirty;
        private string _query = "";
        /// <summary>
        /// Real index of the first present row matching the query, or -1 when there is none; Enter
        /// picks it.
        /// </summary>
        private int _first = -1;
        private Vector2 _dock;
        private static readonly Vector3[] Corners = new Vector3[4];

        public bool Open => _open;

        /// <summary>
        /// With popHost the popup is parented there, repositioned by Dock while visible, and
        /// destroyed by Dispose.
        /// </summary>
        public ElementSelect(RectTransform parent, float x, float y, float w, RectTransform popHost = null)
        {
            _w = w;
            _host = popHost;
            if (_name == null)
            {
                _name = TextStyle.SemiBold(15f, Palette.Parchment, 0f);
                _item = TextStyle.Medium(14f, Palette.Linen);
                _note = TextStyle.Body(11.5f, Palette.Rgba(0xa9, 0x9c, 0x86));
            }
            _normal = Skin.Sliced(34, Styles.Search);
            _hot = Skin.Sliced(34, Styles.SearchFocus);

            // The field.
            _root = Ui.TL(parent, "select", x, y, w, H);
            _bg = Ui.Skinned(_root, _normal, Styles.Search.Pad);
            Ui.Img(_root, color: Palette.Clear).raycastTarget = true;
            // Centres the text vertically: for 15 pt, (34 − 19.5) / 2 = 7.25, plus the style's
            // baseline.
            _label = Ui.Label(_root, "t", _name, 0f, 14f, (H - _name.Size * 1.3f) * .5f + _name.Baseline(), w - 50f);
            _chev = Ui.Icon(_root, "c", Icons.Get("down"), Palette.Ash, 1f, .5f, -21f, 0f, 14f);
            _chev.rectTransform.pivot = new Vector2(.5f, .5f);
            _chev.preserveAspect = true;
            var input = _root.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter = _ => { _hover = true; Paint(); };
            input.m_onPointerExit = _ => { _hover = false; Paint(); };
            // Clicks are ignored while Plugin.Active is false; otherwise the click toggles the
            // list.
            input.m_onLeftClick = _ => { if (!Plugin.Active) return; Click.Play(); if (_open) Close(); else OpenList(); };

            // The list, hanging under the field. Sized later to fit its contents.
            _pop = Ui.TL(popHost != null ? popHost : parent, "pop", x, y + H + 4f, w, 100f);
            Ui.Panel(_pop, Skin.Sliced(48, Solid), Solid);
            _popGroup = _pop.gameObject.AddComponent<CanvasGroup>();
            _popY = y + H + 4f;

            _search = new SearchBox(_pop, "q", w - 16f, "search");
            _search.Root.anchoredPosition = new Vector2(8f, -8f);
            _search.Changed += v => { _query = (v ?? "").Trim(); _dirty = true; };
            // Picks only while the Return key is down, so a submit that did not come from Enter
            // picks nothing.
            _search.Submitted += v => { if (_open && _first >= 0 && RawKeys.Down(KeyCode.Return)) Pick(_first); };

            _scroll = new ScrollBox(_pop, "list", w - 16f, RowH, 60f);
            // The list starts one row high under the search box; Refill gives it its real height.
            _scroll.Place(8f, NoteH, w - 16f, RowH);
            _empty = Ui.Label(_pop, "empty", _item, .5f, 0f, NoteH + (RowH - _item.Size * 1.3f) * .5f + _item.Baseline(), w - 20f, TextAlignmentOptions.Top);
            _empty.color = Palette.Rgba(0xa9, 0x9c, 0x86, .8f);

            _pop.gameObject.SetActive(false);
        }

        private void Paint()
        {
            _bg.sprite = _open || _hover ? _hot : _normal;
        }

        /// <summary>Shows the chosen element's name in the field.</summary>
        public void SetCurrent(string name)
        {
            if (_label.text != name) _label.text = name;
        }

        public void Bind(EditTarget[] all, List<int> map, int current)
        {
            _all = all;
            _map = map;
            _current = current;
            if (_open) _dirty = true;
        }

        public void BindNames(string[] names, int current)
        {
            // A rehost asks for the same list every time; only refill on a real change.
            bool same = _names != null && _names.Length == names.Length && _current == current;
            for (int i = 0; same && i < names.Length; i++) same = _names[i] == names[i];
            if (same) return;
            _names = names; _current = current;
            if (_open) _dirty = true;
        }

        public void Dispose()
        {
            if (_host != null && _pop != null) GameObject.Destroy(_pop.gameObject);
        }

        private void Dock()
        {
            _root.GetWorldCorners(Corners);
            // Takes the field's bottom-left world corner into host space, then measures it from
            // the host's top-left, 4 pixels lower. Example: corner (120, −300), host top-left
            // (−400, 300) gives (520, −604).
            Vector2 lp = _host.InverseTransformPoint(Corners[0]);
            Rect r = _host.rect;
            _dock = lp - new Vector2(r.xMin, r.yMax) + new Vector2(0f, -4f);
        }

        private void OpenList()
        {
            _open = true;
            _query = "";
            _dirty = true;
            _search.SetPlaceholder(Loc.SetSearch);
            _search.Clear();
            if (_host != null) Dock();
            _pop.gameObject.SetActive(true);
            _pop.SetAsLastSibling();
            _popGroup.blocksRaycasts = true;
            // Alpha is reset only when fully closed, so reopening mid-fade continues from the
            // current alpha.
            if (_t <= 0f) _popGroup.alpha = 0f;
            _chev.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
            Paint();
            // Rows are built right away so the list is filled on the first shown frame.
            Refill();
            _search.Focus();
        }

        /// <summary>
        /// Closes the list. Returns true when it was open, so the host eats the key.
        /// </summary>
        public bool Close()
        {
            if (!_open) return false;
            // The popup stays active; Tick fades it out and deactivates it once _t reaches 0.
            _open = false;
            _search.Blur();
            _popGroup.blocksRaycasts = false;
            _chev.rectTransform.localRotation = Quaternion.identity;
            Paint();
            return true;
        }

        private void Pick(int real)
        {
            // Closing first means the handler already sees the list as closed.
            Close();
            OnPick?.Invoke(real);
        }

        private void Refill()
        {
            _dirty = false;
            // Every row is destroyed and rebuilt; none are reused.
            for (int i = 0; i < _rows.Count; i++) Object.Destroy(_rows[i]);
            _rows.Clear();
            _first = -1;

            string q = _query.ToLowerInvariant();
            float y = 0f;
            int shown = 0;
            int count = _names != null ? _names.Length : _map.Count;
            for (int k = 0; k < count; k++)
            {
                int real = _names != null ? k : _map[k];
                var e = _names != null ? null : _all[real];
                string name = _names != null ? _names[k] : e.Name;
                if (q.Length > 0 && name.ToLowerInvariant().IndexOf(q, System.StringComparison.Ordinal) < 0) continue;

                // Name-only entries have no EditTarget, so they are always available and present.
                bool available = e == null || e.Available;
                bool present = available && (e == null || e.Present);
                if (present && _first < 0) _first = real;
                // Only EditTargets with NeedMod get a hint; an available one shows ModNow's result
                // if that is set, else NeedMod.
                string hint = e == null || e.NeedMod == null ? null :
                    string.Format(available ? Loc.HudFromMod : Loc.HudNeedsMod, available && e.E.ModNow != null ? e.E.ModNow() : e.NeedMod);

                Row(real, name, hint, y, real == _current, present);
                y += hint == null ? RowH : NoteH;
                shown++;
            }

            // Clamps to one to seven rows: three plain rows give 90, none gives 30, ten give 210.
            float h = Mathf.Clamp(Mathf.Max(y, RowH), RowH, MaxRows * RowH);
            _empty.gameObject.SetActive(shown == 0);
            if (shown == 0) _empty.text = string.Format(Loc.SetNoResults, _query);
            _scroll.Place(8f, NoteH, _w - 16f, h);
            _scroll.SetContentHeight(y);
            _scroll.ScrollTop();
            // Popup height is the search area, the list, and 8 pixels of bottom padding.
            _pop.sizeDelta = new Vector2(_w, NoteH + h + 8f);
        }

        private void Row(int real, string name, string note, float y, bool current, bool present)
        {
            float h = note == null ? RowH : NoteH;
            var row = Ui.TL(_scroll.Content, "r", 0f, y, _w - 16f, h);
            var norm = Skin.Sliced(30, Styles.RowHover);
            var onSprite = Skin.Sliced(30, Styles.RowOn);
            var bg = Ui.Skinned(row, current ? onSprite : null, Styles.RowOn.Pad);
            // The background shows at rest only on the current row.
            bg.enabled = current;
            Ui.Img(row, color: Palette.Clear).raycastTarget = true;

            // Single-line rows centre the name; rows with a hint put the name 5 pixels from the
            // top and the hint at 25.
            var l = Ui.Label(row, "t", _item, 0f, 12f, (note == null ? (RowH - _item.Size * 1.3f) * .5f : 5f) + _item.Baseline(), _w - 44f);
            if (note != null)
                Ui.Label(row, "n", _note, 0f, 12f, 25f + _note.Baseline(), _w - 44f).text = note;
            l.text = name;
            l.color = present ? (current ? Palette.Gold : Palette.Linen) : Palette.Rgba(0xa9, 0x9c, 0x86, .45f);

            var input = row.gameObject.AddComponent<UIInputHandler>();
            // Hover lights only rows that are neither current nor absent, and exit leaves the
            // current row lit.
            input.m_onPointerEnter = _ => { if (!current && present) { bg.sprite = norm; bg.enabled = true; } };
            input.m_onPointerExit = _ => { if (!current) bg.enabled = false; };
            // Rows that are not present cannot be picked.
            input.m_onLeftClick = _ => { if (present && Plugin.Active) { Click.Play(); Pick(real); } };
            _rows.Add(row.gameObject);
        }

        public void Tick(Component owner)
        {
            float want = _open ? 1f : 0f;
            if (_t != want)
            {
                // Moves at 8 units per second, so a full open or close takes about 0.125 seconds.
                _t = Mathf.MoveTowards(_t, want, Time.unscaledDeltaTime * 8f);
                // Ease-out curve: _t = 0.5 gives 1 − 0.25 = 0.75.
                float e = 1f - (1f - _t) * (1f - _t);
                _popGroup.alpha = e;
                // Without a host the popup slides: at e = 0 it sits 10 pixels higher and settles
                // as e reaches 1.
                if (_host == null) _pop.anchoredPosition = new Vector2(_pop.anchoredPosition.x, -(_popY - (1f - e) * 10f));
                if (_t <= 0f) _pop.gameObject.SetActive(false);
            }

            if (_host != null && (_open || _t > 0f))
            {
                Dock();
                // Re-docked every frame while visible, so the popup follows the field and rises by
                // the same 10-pixel slide.
                _pop.anchoredPosition = _dock + new Vector2(0f, (1f - _popGroup.alpha) * 10f);
            }

            if (!_open) return;
            // Query or data changes are applied here, at most one rebuild per frame.
            if (_dirty) Refill();
            _search.Tick(false);
            _scroll.Tick(owner);

            Inv.CraftView.Probe = true;
            bool down = ZInput.GetMouseButtonDown(0);
            Inv.CraftView.Probe = false;
            if (!down) return;
            var at = ZInput.pointerPosition;
            // An outside click closes the list.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_pop, at, null) &&
                !RectTransformUtility.RectangleContainsScreenPoint(_root, at, null))
                Close();
        }
    }
}
