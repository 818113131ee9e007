/*
 * Redraws a dropdown's options as a column of radio rows under one root. Tick hides the column
 * while the gate is inactive and rebuilds labels and height only when the option count changes. It
 * then eases each row's highlight toward whether its index equals the dropdown's value. Make
 * creates rows on demand, and they are deactivated rather than removed. Each row's click handler
 * writes its index back to the dropdown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// THE LOCK-RANGE LIST. The options of a stock dropdown, redrawn as
    /// radio rows. The list is shown while its gate object is active in the
    /// hierarchy (or always, without one). The highlighted row follows the
    /// dropdown's value, and a click writes the value through
    /// <see cref="El.Clicked"/>.
    /// </summary>
    internal sealed class DropList
    {
        public readonly RectTransform Root;
        readonly Drp _src;
        readonly GameObject _gate;
        readonly float _w, _rowH, _gap;

        readonly Sprite _off, _on;
        readonly List<Row> _rows = new List<Row>(6);
        /// <summary>
        /// -1 matches no real count, so the first visible Tick builds the rows.
        /// </summary>
        int _count = -1;

        public float Height { get; private set; }

        public bool Visible
        {
            get { return _gate == null || _gate.activeInHierarchy; }
        }

        public DropList(Transform parent, Drp src, GameObject gate,
                        float x, float y, float w, float rowH, float gap)
        {
            _src = src;
            _gate = gate;
            _w = w;
            _rowH = rowH;
            _gap = gap;
            Root = Ui.TL(parent, "drop", x, y, w, rowH);
            _off = Skin.Sliced(48, Kit.PillOff);
            _on = Skin.Sliced(48, Kit.PillOn);
        }

        public void Tick(float dt)
        {
            if (!_src) return;

            bool on = Visible;
            if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
            // Counts and highlights are not updated while hidden; they catch up on the next
            // visible Tick.
            if (!on) return;

            int n = _src.Count;
            if (n != _count)
            {
                _count = n;
                while (_rows.Count < n) _rows.Add(Make(_rows.Count));
                for (int i = 0; i < _rows.Count; i++)
                {
                    _rows[i].Root.gameObject.SetActive(i < n);
                    if (i < n) _rows[i].Label.text = Kit.Plain(_src.Option(i));
                }
                // Rows plus the gaps between them: 3 rows of 30 with gap 6 give 3*36-6 = 102.
                Height = n * (_rowH + _gap) - _gap;
                Root.sizeDelta = new Vector2(_w, Height);
            }

            for (int i = 0; i < n && i < _rows.Count; i++)
            {
                var r = _rows[i];
                float tg = _src.Value == i ? 1f : 0f;
                // Ease snaps onto its target, so settled rows skip the work here.
                if (r.On == tg) continue;

                r.On = Kit.Ease(r.On, tg, 16, dt);
                r.Pip.rectTransform.localScale = Vector3.one * r.On;
                // The sprite swaps at the halfway point, while the dot scale and label colour
                // blend smoothly.
                r.Bg.sprite = r.On > 0.5f ? _on : _off;
                r.Label.color = Color.Lerp(Palette.Parchment, Palette.Gold, r.On);
            }
        }

        Row Make(int i)
        {
            var r = new Row();
            // Rows stack from the top at a stride of row height plus gap, the same stride the
            // Height formula uses.
            r.Root = Ui.TL(Root, "o" + i, 0, i * (_rowH + _gap), _w, _rowH);
            r.Bg = Ui.Img(r.Root, _off, Color.white);
            r.Bg.type = Image.Type.Sliced;
            r.Bg.raycastTarget = true;

            // The radio's ring and dot.
            var ring = Ui.Img(Ui.TL(r.Root, "d", 14, (_rowH - 14) * 0.5f, 14, 14),
                Skin.Circle(14, new BoxStyle(7, new Color(0, 0, 0, 0.4f),
                    Palette.Rgba(214, 178, 110, 0.55f), 1.2f)), Color.white);
            ring.raycastTarget = false;

            // The 6-wide dot at x 18 shares the 14-wide ring's centre at x 21, and starts at scale
            // zero so an unselected row shows an empty ring.
            r.Pip = Ui.Img(Ui.TL(r.Root, "d2", 18, (_rowH - 6) * 0.5f, 6, 6),
                Skin.Circle(6, new BoxStyle(3, Palette.Gold, Palette.Clear, 0)), Color.white);
            r.Pip.raycastTarget = false;
            r.Pip.rectTransform.localScale = Vector3.zero;

            r.Label = Kit.Label(r.Root, "l", Kit.Chip, 38, 0, _w - 50, _rowH,
                TMPro.TextAlignmentOptions.MidlineLeft);

            int idx = i;
            r.Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = (h) =>
            {
                // Clicking the row already chosen does nothing; otherwise El.Clicked sets the
                // value and plays a click unless the table's own audio sounds.
                if (_src.Value == idx) return;
                El.Clicked(() => _src.Value = idx);
            };
            return r;
        }

        sealed class Row
        {
            public RectTransform Root;
            public Image Bg, Pip;
            public TextMeshProUGUI Label;
            public float On;
        }
    }
}
