using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// A row of labelled chips, at most one of which is on.
    ///
    /// Built once and fed new labels.
    /// </summary>
    public sealed class ChipBar
    {
        public const float H = 28f;
        const float Gap = 6f;

        /// <summary>
        /// Shared by every ChipBar and built by the first constructor that runs.
        /// </summary>
        static Sprite _on;
        static Sprite _off;
        static Sprite _hover;

        public readonly RectTransform Root;
        /// <summary>
        /// A false entry hides that chip at the next SetLabels. If the array is null or too short,
        /// the remaining chips are shown.
        /// </summary>
        public bool[] Show;
        public float Width { get; private set; }

        readonly Chip[] _chips;
        readonly Action<int> _onClick;
        readonly bool _tint;

        // Chips wrap when a row is wider than this, so a narrow caller
        // gets two rows rather than chips running off the panel's edge,
        // and Height grows to fit them.
        public float Height { get; private set; } = H;

        public float MaxWidth = float.MaxValue;

        static Sprite[] Lookup(string[] icons)
        {
            var sprites = new Sprite[icons.Length];
            for (int i = 0; i < icons.Length; i++)
            {
                if (icons[i] != null) sprites[i] = Icons.Get(icons[i]);
            }
            return sprites;
        }

        public ChipBar(Transform parent, string name, string[] icons, Action<int> onClick)
            : this(parent, name, Lookup(icons), true, onClick)
        {
        }

        // Sprites rather than names, for rows whose marks are not named icons.
        public ChipBar(Transform parent, string name, Sprite[] icons, bool tint, Action<int> onClick)
        {
            _onClick = onClick;
            _tint = tint;

            if (_on == null)
            {
                _on = Skin.Sliced(28, Styles.Chip);
                _off = Skin.Sliced(28, Styles.ChipOff);
                _hover = Skin.Sliced(28, Styles.ChipHover);
            }

            Root = Ui.TL(parent, name, 0f, 0f, 100f, H);

            var ts = TextStyles.ChipText;
            _chips = new Chip[icons.Length];

            for (int i = 0; i < icons.Length; i++)
            {
                // A per-iteration copy, so each handler reports its own chip's index.
                int idx = i;
                var chip = new Chip();
                chip.Root = Ui.TL(Root, "c" + i, 0f, 0f, 60f, H);
                chip.Bg = Ui.Skinned(chip.Root, _off, Styles.Chip.Pad);

                // Invisible, but it has to catch the pointer: without a graphic
                // nothing raycasts here at all.
                Ui.Img(chip.Root, null, Palette.Clear).raycastTarget = true;
                var h = chip.Root.gameObject.AddComponent<UIInputHandler>();
                h.m_onPointerEnter = _ => { chip.Hover = true; Paint(chip); };
                h.m_onPointerExit = _ => { chip.Hover = false; Paint(chip); };
                h.m_onLeftClick = _ =>
                {
                    if (!Plugin.Active) return;
                    Click.Play();
                    _onClick(idx);
                };

                // These offsets must match the ones used for the width in SetLabels. Change them
                // together.
                float textAt = icons[i] != null ? (tint ? 26f : 39f) : 11f;

                if (icons[i] != null)
                {
                    if (tint)
                    {
                        chip.Icon = Ui.Icon(chip.Root, "i", icons[i], Palette.Brass, 0f, 0.5f, 8f, 0f, 14f);
                        chip.Icon.preserveAspect = true;
                    }
                    else
                    {
                        // The mark is 24x17; a square tile would put empty
                        // space above and below it and read as the chip's
                        // height rather than as part of it.
                        chip.Icon = Ui.Img(Ui.Place(Ui.Node(chip.Root, "i"), 0f, 0.5f, 9f, 0f, 24f, 17f), icons[i], Color.white);
                        chip.Icon.preserveAspect = true;
                    }
                }

                chip.Text = Ui.Label(chip.Root, "t", ts, 0f, textAt, (H - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);
                _chips[i] = chip;
            }
        }

        void Paint(Chip c)
        {
            // Hover takes precedence over both on and off.
            c.Bg.sprite = c.On ? (c.Hover ? _hover : _on) : (c.Hover ? _hover : _off);
            c.Text.color = c.On || c.Hover ? Palette.Parchment : Palette.Hex(0x8C8070);

            if (c.Icon != null && c.Tint != null)
            {
                // A tint set through SetTint overrides the bar-wide colours. The off state is that
                // tint at 60% alpha.
                c.Icon.color = c.On || c.Hover ? c.Tint.Value : c.Tint.Value * new Color(1f, 1f, 1f, 0.6f);
                return;
            }

            if (c.Icon != null)
            {
                c.Icon.color = _tint ? (c.On || c.Hover ? Palette.Brass : Palette.Hex(0x8C8070)) : (c.On || c.Hover ? Color.white : new Color(1f, 1f, 1f, 0.55f));
            }
        }

        /// <summary>
        /// Widths depend on the translated label, so they are remeasured on
        /// every assignment. Width is what the caller should size the chip
        /// against.
        /// </summary>
        public void SetLabels(string[] labels)
        {
            float x = 0f;
            float row = 0f;
            float rowMax = 0f;

            for (int i = 0; i < _chips.Length; i++)
            {
                var c = _chips[i];
                // labels needs at least one entry per chip, hidden ones included.
                c.Text.text = labels[i];
                bool hidden = Show != null && i < Show.Length && !Show[i];

                // SetActive, not only the layout: a hidden chip must not keep
                // answering clicks.
                if (c.Root.gameObject.activeSelf == hidden)
                {
                    c.Root.gameObject.SetActive(!hidden);
                }
                if (hidden) continue;

                // Left offset plus measured text plus 11 of right padding. A tinted icon with 50.3
                // of text gives ceil(26 + 50.3 + 11) = 88.
                c.Width = Mathf.Ceil((c.Icon != null ? (_tint ? 26f : 39f) : 11f) + Ui.Measure(c.Text, labels[i]).x + 11f);

                // Wrap rather than run off the panel.
                if (x > 0f && x + c.Width > MaxWidth)
                {
                    x = 0f;
                    // Each new row starts H plus a 6 gap below the previous one.
                    row += H + 6f;
                }

                c.Root.sizeDelta = new Vector2(c.Width, H);
                c.Root.anchoredPosition = new Vector2(x, -row);
                x += c.Width + Gap;
                // rowMax excludes the gap after the last chip.
                if (x - Gap > rowMax) rowMax = x - Gap;
            }

            // With every chip hidden, Width is 0 and Height is one row.
            Width = rowMax;
            Height = row + H;
            Root.sizeDelta = new Vector2(Width, Height);
        }

        public void SetIcon(int i, string name)
        {
            var c = _chips[i];
            // Only chips built with an icon can change it. On the others this does nothing.
            if (c.Icon != null) c.Icon.sprite = Icons.Get(name);
        }

        public void SetTint(int i, Color c)
        {
            _chips[i].Tint = c;
            Paint(_chips[i]);
        }

        /// <summary>
        /// An index that matches no chip, such as -1, turns every chip off.
        /// </summary>
        public void SetOn(int index)
        {
            for (int i = 0; i < _chips.Length; i++)
            {
                var c = _chips[i];
                c.On = i == index;
                Paint(c);
            }
        }

        sealed class Chip
        {
            public RectTransform Root;
            public Image Bg;
            public Image Icon;
            public TextMeshProUGUI Text;
            public bool Hover;
            public bool On;
            public float Width;
            public Color? Tint;
        }
    }
}
