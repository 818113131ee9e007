using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// <summary>
    /// Shows what AzuEPI reports, through its own <c>AzuEPI.API</c> (see <see cref="AzuLayout.Read"/>).
    ///
    /// Renders <em>beside the inventory</em>, never inside it. It is built hidden and shows only
    /// while wanted, while the inventory is open and while AzuEPI can be read.
    ///
    /// It is a reflection of the API, not a re-implementation. It does not decide what is equipment
    /// and what is quick access – everything it shows is data AzuEPI supplied. When a number looks
    /// wrong, that is information about AzuEPI, not about this panel.
    ///
    /// This panel is solely a mirror of that API: it draws what AzuEPI describes, and does not
    /// steer it.
    /// </summary>
    public sealed class AzuPreview
    {
        const float Cell = 44f, RowH = 50f, ColW = 300f, Pad = 18f, Head = 56f;
        const int PerCol = 10;

        readonly RectTransform _panel;
        readonly TextMeshProUGUI _title, _sub;
        readonly List<AzuSlot> _slots = new List<AzuSlot>(32);
        readonly List<Row> _rows = new List<Row>(32);
        float _next;
        int _sig = -1;
        bool _shown;

        public RectTransform Panel { get { return _panel; } }
        public IList<AzuSlot> Slots { get { return _slots; } }
        public int Rows { get { return _rows.Count; } }

        public AzuPreview(RectTransform root)
        {
            _panel = Ui.Place(Ui.Node(root, "LanlaNia_AzuPreview"), 0f, 0f, 24f, 24f, 636f, 200f);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);

            TextStyle title = TextStyles.PanelTitle, body = TextStyle.Body(13f, Palette.Linen);
            _title = Ui.Label(_panel, "t", title, 0f, Pad, 10f + title.Baseline(1.2f), 500f, TextAlignmentOptions.TopLeft);
            _sub = Ui.Label(_panel, "s", body, 0f, Pad, 36f + body.Baseline(1.2f), 560f, TextAlignmentOptions.TopLeft);
            _sub.color = Palette.Rgba(0xA9, 0x9C, 0x86, 0.85f);

            _panel.gameObject.SetActive(false);
        }

        Row RowAt(int i)
        {
            // Rows are created lazily, only as far as the index asked for.
            while (_rows.Count <= i)
            {
                int k = _rows.Count;
                Row row = new Row();
                row.Root = Ui.TL(_panel, "r" + k, 0f, 0f, ColW, RowH);

                // Same cell style as the inventory, so this reads as what it documents.
                row.Cell = new Slot(row.Root, "c", 0f, 3f, 44, 30, null, false);

                TextStyle label = TextStyle.SemiBold(14f, Palette.Parchment, 0f), meta = TextStyle.Body(11.5f, Palette.Linen);
                row.Text = Ui.Label(row.Root, "n", label, 0f, Head, 4f + label.Baseline(1.2f), 240f, TextAlignmentOptions.TopLeft);
                row.Meta = Ui.Label(row.Root, "m", meta, 0f, Head, 25f + meta.Baseline(1.2f), 240f, TextAlignmentOptions.TopLeft);
                row.Meta.color = Palette.Rgba(0xA9, 0x9C, 0x86, 0.9f);
                _rows.Add(row);
            }
            return _rows[i];
        }

        public void Tick(Player player, bool open, bool want)
        {
            // The panel shows only when all five hold; Bind runs last, so AzuEPI is only bound
            // while the other four already pass.
            bool on = want && open && player && Epi.Owns && AzuLayout.Bind();
            if (on != _shown)
            {
                _shown = on;
                _panel.gameObject.SetActive(on);
                // Any show or hide forces a full redraw on the next read, even if the slots have
                // not changed meanwhile.
                _sig = -1;
            }
            if (!on || Time.unscaledTime < _next) return;
            // The API is read at most four times a second, on unscaled time, so a paused game
            // still refreshes.
            _next = Time.unscaledTime + 0.25f;

            int n = AzuLayout.Read(player, _slots);
            int sig = n;
            // The signature folds count, item, cell and name of every slot; an unchanged signature
            // skips all text and layout work below. A collision can only delay a redraw until
            // something else changes.
            for (int i = 0; i < n; i++) sig = sig * 31 + (_slots[i].Item == null ? 0 : _slots[i].Item.GetHashCode()) + _slots[i].Grid.x * 7 + _slots[i].Grid.y * 13 + (_slots[i].Name == null ? 0 : _slots[i].Name.GetHashCode());
            if (sig == _sig) return; _sig = sig;

            _title.text = "AzuEPI slots";
            _sub.text = n + " slots read through AzuEPI's API: "
                + Count(s => s.Equip && !s.Quick && !s.Custom) + " equipment, "
                + Count(s => s.Quick) + " quick, "
                + Count(s => s.Custom) + " added by mods";

            // Rows left over from a longer earlier read are hidden; rows are kept and reused,
            // never destroyed.
            for (int r = 0; r < _rows.Count; r++) _rows[r].Root.gameObject.SetActive(r < n);
            for (int i = 0; i < n; i++)
            {
                AzuSlot s = _slots[i];
                Row row = RowAt(i);
                // Ten rows per column, filling down then across: slot 23 lands in column 2, row 3.
                int col = i / PerCol, at = i % PerCol;
                row.Root.gameObject.SetActive(true);
                row.Root.anchoredPosition = new Vector2(Pad + col * ColW, -(Head + at * RowH));

                // An empty name falls back to the slot's original name.
                row.Text.text = string.IsNullOrEmpty(s.Name) ? s.Original : s.Name;
                row.Meta.text = (s.Quick ? "quick" : s.Equip ? "equipment" : "slot") + (s.Custom ? " · from a mod" : "") + " · cell " + s.Grid.x + "," + s.Grid.y + (s.Item == null ? "" : " · " + s.Item.m_shared.m_name);
                if (s.Item != null) row.Cell.Set(s.Item); else row.Cell.Clear();
            }
            // Height only counts one column, at most ten rows: 14 slots give 56 + 10 * 50 + 18 =
            // 574.
            float h = Head + Mathf.Min(n, PerCol) * RowH + Pad;
            // Width grows one column per started ten, rounding up, and never drops below one
            // column even with no slots.
            _panel.sizeDelta = new Vector2(Pad * 2f + ColW * Mathf.Max(1, (n + PerCol - 1) / PerCol), h);
        }

        /// <summary>
        /// Counts over the whole list, which holds exactly the slots the last read returned.
        /// </summary>
        int Count(Func<AzuSlot, bool> f) { int c = 0; for (int i = 0; i < _slots.Count; i++) if (f(_slots[i])) c++; return c; }

        sealed class Row
        {
            public RectTransform Root;
            public Slot Cell;
            public TextMeshProUGUI Text, Meta;
        }
    }
}
