/*
 * Keeps a warning panel in step with a source label. Each Tick shows or hides the panel depending
 * on whether the label is live, active and non-empty, and re-measures it only when the plain text
 * changes. It reports whether visibility or size changed, so the caller re-lays the column only
 * then.
 */
using TMPro;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// THE WARNING. Mirrors a stock warning label into one panel.
    /// One panel, one text, one height, sized to the text.
    /// </summary>
    internal sealed class Callout
    {
        public readonly RectTransform Root;
        readonly TextMeshProUGUI _text;
        readonly Lbl _src;
        readonly float _w;
        string _last;

        public bool On { get; private set; }
        public float Height { get; private set; }

        public Callout(Transform parent, Lbl src, float x, float y, float w)
        {
            _src = src;
            _w = w;
            // Starts 40 tall and hidden; the real height comes from the first Tick that sees text.
            Root = Ui.TL(parent, "warn", x, y, w, 40);
            Kit.Plate(Root, Kit.Warn);
            Root.gameObject.SetActive(false);

            _text = Ui.Text(Ui.TL(Root, "t", 12, 8, w - 24, 24),
                TextStyle.Medium(12.5f, Palette.Hex(0xE8998C, 1f)),
                TextAlignmentOptions.TopLeft);
            _text.richText = true;
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.overflowMode = TextOverflowModes.Overflow;
        }

        /// <returns>True on a frame that changed something -- the caller
        /// only re-lays the column then.</returns>
        public bool Tick()
        {
            // Unity's bool test on the label also treats a destroyed source as absent.
            bool show = _src && _src.gameObject.activeInHierarchy
                        && !string.IsNullOrEmpty(_src.Text);
            bool changed = false;

            if (show != On)
            {
                On = show;
                changed = true;
                Root.gameObject.SetActive(show);
            }
            // _last survives hiding, so the same text shown again skips re-measuring; the
            // visibility flip has already reported a change.
            if (!show) return changed;

            string s = Kit.Plain(_src.Text);
            if (s != _last)
            {
                _last = s;
                _text.text = s;
                float t = _text.GetPreferredValues(s, _w - 24, 0).y;
                _text.rectTransform.sizeDelta = new Vector2(_w - 24, t);
                // Eight above and eight below the text: a 24-tall text gives a 40-tall panel, the
                // starting size.
                Height = t + 16;
                Root.sizeDelta = new Vector2(_w, Height);
                changed = true;
            }
            return changed;
        }
    }
}
