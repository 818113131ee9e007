using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// A numeral in a box.
    ///
    /// Only ever holds a count.
    /// </summary>
    public sealed class Badge
    {
        public const int Height = 26;
        const float MinW = 36f;

        public readonly RectTransform Root;
        public readonly Image Bg;
        public float Width { get; private set; } = MinW;

        readonly TextMeshProUGUI _text;
        int _digits;
        /// <summary>
        /// Starting at int.MinValue means the first Set always writes, whatever the value.
        /// </summary>
        int _last = int.MinValue;

        public Badge(Transform parent, string name, BoxStyle box, TextStyle style)
        {
            Root = Ui.Node(parent, name);
            Root.sizeDelta = new Vector2(MinW, Height);
            Root.gameObject.AddComponent<KeyUnit>();

            Bg = Ui.Skinned(Root, Skin.Sliced(Height, box), box.Pad);

            float y = 5f + style.Baseline() - style.Asc * style.Size;
            var tr = Ui.Node(Root, "text");
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, -y);
            tr.sizeDelta = new Vector2(0f, style.Size * 2f);
            _text = Ui.Text(tr, style, TextAlignmentOptions.Top);
        }

        public void Set(int value)
        {
            if (value == _last) return;
            _last = value;

            string s = value.ToString();
            _text.text = s;

            // Width is a step function of the digit count: computing it per
            // frame means a TMP text-generation pass on a label that is almost
            // always identical to the last. Only the step is stored.
            int d = Mathf.Max(3, s.Length);
            if (d == _digits) return;
            _digits = d;

            float w = Ui.Measure(_text, new string('0', d)).x + 18f;
            Width = w < MinW ? MinW : Mathf.Ceil(w);
            Root.sizeDelta = new Vector2(Width, Height);
        }
    }
}
