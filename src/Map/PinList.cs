/*
 * Shows a floating list of map pins on the map card, opened either for a clicked cluster or for a
 * section button's overview, and sorted by XZ distance from the local player. The parallel _pins
 * and _dist lists hold the sorted data, Fill writes them into pooled rows and sizes the panel, and
 * Place positions it beside the cluster point or under the anchor button. A left click on a row
 * flies to its pin. A right click removes the pin, either through the owner's callback followed by
 * a reload from source, or directly from the minimap. The owner calls Tick each frame, and
 * PadDrive for gamepad navigation.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Map
{
    // Cluster roster: every pin merged near the spot the player picked, nearest first;
    // left-click flies to a pin, right-click removes it. Re-placed against the map's pan/zoom every tick.
    public sealed class PinList
    {
        /// <summary>
        /// Widths and padding are in UI units; the row area shows at most MaxRows rows, 8 × 30 =
        /// 240 tall, and scrolls past that.
        /// </summary>
        const float W = 290f, PadX = 14f, PadY = 12f, RowH = 30f;
        const int MaxRows = 8;

        /// <summary>
        /// Pooled row widgets; Pin is null for rows past the current list, so clicks on them do
        /// nothing.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Image Bg, Icon;
            public TextMeshProUGUI Name, Dist;
            public Minimap.PinData Pin;
        }

        readonly MapView _view;
        readonly RectTransform _root, _panel;
        readonly TextMeshProUGUI _title, _hint;
        readonly Color _hover = Palette.Rgba(0xd9, 0xb7, 0x6d, .16f);
        /// <summary>
        /// Rows are only ever added; Fill hides the surplus instead of destroying it.
        /// </summary>
        readonly List<Row> _rows = new(16);
        readonly ScrollBox _box;
        /// <summary>
        /// _pins and _dist are parallel: index i of one matches index i of the other, ascending by
        /// distance.
        /// </summary>
        readonly List<Minimap.PinData> _pins = new(16);
        readonly List<float> _dist = new(16);
        Vector3 _world;
        RectTransform _anchor;       // section button the overview popup hangs from, when there is one
        string _titleText, _hintFmt;
        /// <summary>
        /// _source and _remove are set only by ShowSet and cleared by Show, which is how Remove
        /// tells the two modes apart.
        /// </summary>
        System.Func<List<Minimap.PinData>> _source;
        System.Action<Minimap.PinData> _remove;
        bool _open;

        public bool Open => _open;
        public RectTransform Panel => _panel;
        /// <summary>
        /// Reads 0 while closed, even though _pins keeps its last contents.
        /// </summary>
        public int Count => _open ? _pins.Count : 0;

        public PinList(RectTransform root, MapView view)
        {
            _view = view;
            _root = root;

            _panel = Ui.TL(root, "pinlist", 0, 0, W, 200);
            Ui.Panel(_panel, Skin.Sliced(64, Styles.Panel), Styles.Panel);
            Ui.Img(Ui.Stretch(_panel, "inner", -5f), Skin.Sliced(48, Styles.PanelInner), Color.white).type = Image.Type.Sliced;
            Ui.Img(_panel, null, Palette.Clear).raycastTarget = true;

            var head = TextStyles.MapTitle;
            _title = Ui.Label(_panel, "t", head, 0, PadX, PadY + head.Baseline(1.3f), W - (PadX * 2f), TextAlignmentOptions.TopLeft);

            _box = new ScrollBox(_panel, "rows", W - (PadX * 2f), RowH * MaxRows, 60);

            var hint = TextStyles.Legend;
            _hint = Ui.Label(_panel, "hint", hint, 0, PadX, 0, W - (PadX * 2f), TextAlignmentOptions.TopLeft);
            _hint.textWrappingMode = TextWrappingModes.NoWrap;
            _hint.color = Palette.Hex(0x8c8070);

            _panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fill asks for rows 0..n-1 in order, so a new row always lands at index i.
        /// </summary>
        Row GetRow(int i)
        {
            if (i < _rows.Count) return _rows[i];

            var row = new Row();
            row.Root = Ui.TL(_box.Content, "r" + i, 0, i * RowH, W - (PadX * 2f), RowH - 2);
            row.Bg = Ui.Img(row.Root, Skin.Sliced(28, new BoxStyle(6, Color.white, Palette.Clear, 0)), Palette.Clear);
            row.Bg.type = Image.Type.Sliced;
            row.Bg.raycastTarget = true;

            row.Icon = Ui.Icon(row.Root, "i", null, Color.white, 0f, .5f, 8f, 0f, RowH - 12f);
            row.Icon.preserveAspect = true;

            var name = TextStyles.MapValue;
            var legend = TextStyles.Legend;
            float rh = RowH - 2;
            // Centres the label's line box (Size × 1.3) in the 28-unit row, then moves down to its
            // baseline; a size of 14 gives an 18.2 line and a top gap of 4.9.
            row.Name = Ui.Label(row.Root, "n", name, 0, RowH + 4f, ( rh - (name.Size * 1.3f)) * .5f + name.Baseline(1.3f), 158, TextAlignmentOptions.TopLeft);
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Dist = Ui.Label(row.Root, "d", legend, 1, -8f, ( rh - (legend.Size * 1.3f)) * .5f + legend.Baseline(1.3f), 66, TextAlignmentOptions.TopRight);

            // The handlers capture the row rather than a pin, so they act on whatever pin Fill
            // last assigned to it.
            var input = row.Root.gameObject.AddComponent<UIInputHandler>();
            input.m_onPointerEnter = _ => row.Bg.color = _hover;
            input.m_onPointerExit = _ => row.Bg.color = Palette.Clear;
            input.m_onLeftClick = _ => Pick(row);
            input.m_onRightClick = _ => Remove(row);

            _rows.Add(row);
            return row;
        }

        // Cluster pins, nearest to the player first.
        public void Show(MapPins.Cluster c)
        {
            // Clearing the overview fields makes Fill use the cluster title and hint, and makes
            // Remove take the direct minimap path.
            _hintFmt = null;
            _anchor = null;
            _titleText = null;
            _source = null;
            _remove = null;
            _pins.Clear();
            _dist.Clear();

            var me = Player.m_localPlayer;
            // Without a local player, distances are measured from the world origin and Fill leaves
            // the distance column blank.
            var from = me ? me.transform.position : Vector3.zero;
            for (int i = 0; i < c.Pins.Count; i++)
            {
                var p = c.Pins[i];
                float d = Utils.DistanceXZ(from, p.m_pos);
                int j = _pins.Count;
                while (j > 0 && _dist[j - 1] > d) j--;
                _pins.Insert(j, p);
                _dist.Insert(j, d);
            }

            _world = c.World;
            // Fill runs before Place because it sets the panel height that Place clamps with.
            Fill();
            _box.ScrollTop();
            _open = true;
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            Place();
        }

        // Overview popup for a section button: every pin the source yields, nearest first,
        // hung under the button that was clicked. Nothing opens for an empty list.
        public void ShowSet(string title, RectTransform anchor,
            System.Func<List<Minimap.PinData>> source, System.Action<Minimap.PinData> remove, string hint = null)
        {
            _hintFmt = hint;
            _anchor = anchor;
            _titleText = title;
            _source = source;
            _remove = remove;
            Reload();
            // Reload skips Fill on an empty list, so an empty list closes any list still open.
            if (_pins.Count == 0) { Close(); return; }

            _box.ScrollTop();
            _open = true;
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            Place();
        }

        void Reload()
        {
            // The source is queried on every reload, so pins the owner has removed drop out.
            var list = _source();
            var me = Player.m_localPlayer;
            var from = me ? me.transform.position : Vector3.zero;
            _pins.Clear();
            _dist.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                float d = Utils.DistanceXZ(from, list[i].m_pos);
                int j = _pins.Count;
                while (j > 0 && _dist[j - 1] > d) j--;
                _pins.Insert(j, list[i]);
                _dist.Insert(j, d);
            }

            // On an empty list the rows and panel stay as they were; callers close the list
            // instead.
            if (_pins.Count > 0) Fill();
        }

        void Fill()
        {
            var me = Player.m_localPlayer;
            // Overviews show their title plus the count, as "title · 3" for three pins.
            _title.SetText(_titleText != null ? _titleText + " · " + _pins.Count : Loc.ClusterTitle(_pins.Count));

            for (int i = 0; i < _pins.Count; i++)
            {
                var p = _pins[i];
                var row = GetRow(i);

                // Only Icon3 pins look up a custom index by position; other types use 0.
                int idx = p.m_type == Minimap.PinType.Icon3 ? MapPins.CustomOf(p.m_pos) : 0;
                string icon = MapPins.IconFor(p.m_type, idx);
                row.Pin = p;
                row.Icon.sprite = icon != null ? Icons.Get(icon) : p.m_icon;
                row.Icon.color = MapPins.Tint(p, icon);
                // Unnamed pins show a type name instead of an empty label.
                row.Name.text = p.m_name.Length > 0 ? Localization.instance.Localize(p.m_name) : MapPins.TypeName(p.m_type, idx);
                row.Name.fontStyle = p.m_checked ? FontStyles.Strikethrough : FontStyles.Normal;
                row.Name.color = p.m_checked ? Palette.Hex(0x8c8070) : Palette.Parchment;
                row.Dist.text = me ? Loc.Dist(_dist[i]) : "";
                row.Bg.color = Palette.Clear;

                row.Root.anchoredPosition = new Vector2(0, -i * RowH);
                if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
            }

            // Surplus rows also lose their pin, so a click reaching a hidden row does nothing.
            for (int i = _pins.Count; i < _rows.Count; i++)
            {
                _rows[i].Pin = null;
                if (_rows[i].Root.gameObject.activeSelf) _rows[i].Root.gameObject.SetActive(false);
            }

            var head = TextStyles.MapTitle;
            var hint = TextStyles.Legend;
            // With 3 pins listH is 90; with 12 it stops at 240, while the content height of 360
            // lets the box scroll the rest.
            float ty = PadY + (head.Size * 1.3f) + 8f;
            float listH = Mathf.Min(_pins.Count, MaxRows) * RowH;
            bool pad = Pad.On;
            _box.Place(PadX, ty, W - (PadX * 2f), listH, 4f);
            _box.SetContentHeight(_pins.Count * RowH);
            // The hint format gets the pick button as {0} and the remove button as {1}: gamepad A
            // and X, or the left and right mouse buttons.
            _hint.text = string.Format(_hintFmt ?? Loc.ClusterHint,
                pad ? Pad.Label(Pad.Btn.A) : Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse0)),
                pad ? Pad.Label(Pad.Btn.X) : Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse1)));
            _hint.rectTransform.anchoredPosition = new Vector2(PadX, -(ty + listH + 8f + hint.Baseline(1.3f) - (hint.Asc * hint.Size)));

            // Panel height is title area, visible rows, gap, one hint line and bottom padding.
            _panel.sizeDelta = new Vector2(W, ty + listH + 8f + (hint.Size * 1.3f) + PadY);
        }

        // Forget one pin (right-click on its row); only saved and death pins can go. On overview
        // lists the request goes to the list's owner, then the list is rebuilt from source.
        void Remove(Row row)
        {
            var p = row.Pin;
            // Overview mode leaves the removal to the owner, then rebuilds from source and closes
            // once nothing is left.
            if (p != null && _remove != null)
            {
                _remove(p);
                Reload();
                if (_pins.Count == 0) { Close(); return; }
                Place();
                return;
            }
            // In direct mode only saved pins and death pins can be removed; a right click on any
            // other pin is ignored.
            if (p == null || (!p.m_save && p.m_type != Minimap.PinType.Death)) return;

            // _dist is trimmed at the same index as _pins so the two lists stay aligned.
            int i = _pins.IndexOf(p);
            MapPins.RemoveCustom(Player.m_localPlayer, p.m_pos);
            _view.Mm.RemovePin(p);
            MapView.RequestPins(_view.Mm);
            if (i >= 0)
            {
                _pins.RemoveAt(i);
                _dist.RemoveAt(i);
            }
            if (_pins.Count == 0) { Close(); return; }
            Fill();
            Place();
        }

        public Minimap.PinData PinAt(int i) => i < 0 || i >= _pins.Count ? null : _pins[i];
        /// <summary>
        /// Both return null out of range; RowAt relies on Fill having created a row for every pin
        /// index.
        /// </summary>
        public RectTransform RowAt(int i) => i < 0 || i >= _pins.Count ? null : _rows[i].Root;

        // Fly to the picked pin and close the list.
        void Pick(Row row)
        {
            var p = row.Pin;
            if (p == null) return;
            // A pin lying exactly at the world origin is not flown to.
            if (p.m_pos == Vector3.zero) return;
            _view.FlyTo(p, _pins);
            Close();
        }

        // Hangs beside the cluster's point inside the map card; section overviews hang under their button.
        void Place()
        {
            if (_anchor)
            {
                PlaceUnder();
                return;
            }

            // WorldToLocal is offset by half the root size here; with a 1000-wide root and P.x =
            // 300, x = 822, and 822 + 290 > 976 mirrors it to 488.
            var P = _view.WorldToLocal(_world);
            var size = _root.rect.size;
            float H = _panel.sizeDelta.y;

            // Prefer the right of the click, mirror at the right edge, then clamp.
            float x = P.x + (size.x * .5f) + 22f;
            if (x + W > size.x - 24f) x = P.x + (size.x * .5f) - 22f - W;
            if (x < 24f) x = 24f;
            // The same mirror-free rule applies vertically: the top is pulled up so the panel
            // fits, then held at least 24 from the top edge.
            float top = (size.y * .5f) - P.y - 20f;
            if (top + H > size.y - 24f) top = size.y - 24f - H;
            if (top < 24f) top = 24f;

            _panel.anchoredPosition = new Vector2(x, -top);
        }

        // Section button overview: centred under the button, slid back inside the map card.
        void PlaceUnder()
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and
            // c[3] are both on the button's bottom edge.
            var c = new Vector3[4];
            _anchor.GetWorldCorners(c);
            var bl = _root.InverseTransformPoint(c[0]);
            var tr = _root.InverseTransformPoint(c[3]);
            var host = _root.rect;
            // Mathf.Max keeps the upper bound at least 24, so on a host narrower than the panel
            // the range never inverts and x stays 24.
            float x = Mathf.Clamp(((bl.x + tr.x) * .5f) - host.xMin - (W * .5f), 24f, Mathf.Max(24f, host.width - 24f - W));
            float top = host.yMax - bl.y + 8f;
            _panel.anchoredPosition = new Vector2(x, -top);
        }

        // Screen point test against the panel rect.
        public bool Over()
        {
            if (!_open) return false;
            var canvas = _panel.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the screen point test.
            var cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            return RectTransformUtility.RectangleContainsScreenPoint(_panel, ZInput.pointerPosition, cam);
        }

        // --- Gamepad ------------------------------------------------------------------------

        PadScope _pad;

        // The pad walks the rows, B closes. Returns whether the list is up, so the map's
        // B handler stands down.
        public bool PadDrive()
        {
            // When the list is closed or the pad is off, any held pad scope is released and the
            // map keeps its own B handling.
            if (!_open || !Pad.On)
            {
                _pad?.Release();
                return false;
            }
            if (_pad == null)
                _pad = new PadScope(_panel) { Back = Close };
            // Focus defaults to the first row, or to nothing on an empty list.
            _pad.Default = _pins.Count > 0 ? _rows[0].Root : null;
            _pad.Drive();
            return true;
        }

        public void Close()
        {
            // Returns early when already closed, so repeated calls do nothing.
            if (!_open) return;
            _pad?.Release();
            _open = false;
            _panel.gameObject.SetActive(false);
        }

        // Keeps the list placed and scrolling; Escape closes it.
        public void Tick()
        {
            if (!_open) return;
            Place();
            _box.Tick(_panel);
            CraftView.Probe = true;
            bool esc = ZInput.GetKeyDown(KeyCode.Escape);
            CraftView.Probe = false;
            if (esc) Close();
        }
    }
}
