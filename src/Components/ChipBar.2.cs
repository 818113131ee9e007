/*
 * Builds a row of clickable chips, each with an optional icon and a label, and reports clicks by
 * index through the callback. Hover and selection state live on each chip and are turned into
 * sprites and colours by Paint. SetLabels lays chips out left to right and wraps them onto new
 * rows, so it must be called before Width and Height mean anything. SetOn selects at most one
 * chip; SetTint and SetIcon restyle single chips.
 */
using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>
/// A row of at-most-one-on chips, skinned three ways — off, hovered, selected — that wraps
/// onto a new line past MaxWidth.
/// </summary>
public sealed class ChipBar
{
    public const float H = 28f;
    private const float Gap = 6f;

    /// <summary>
    /// Shared by every instance and built once, when the first bar is constructed.
    /// </summary>
    private static Sprite _on, _off, _hover;

    public readonly RectTransform Root;
    /// <summary>
    /// Per-index visibility read by SetLabels; when null or shorter than the chip list, the
    /// uncovered chips are shown.
    /// </summary>
    public bool[] Show;
    private readonly Chip[] _chips;
    private readonly Action<int> _onClick;
    private readonly bool _tint;

    public float Width { get; private set; }

    private sealed class Chip
    {
        public RectTransform Root;
        public Image Bg;
        public Image Icon;
        public TextMeshProUGUI Text;
        public bool Hover, On;
        public float Width;
        public Color? Tint;
    }

    // Icons given by name are tinted, so every glyph is the same ink.
    public ChipBar(Transform parent, string name, string[] icons, Action<int> onClick)
        : this(parent, name, Lookup(icons), true, onClick)
    {
    }

    /// <summary>
    /// A null name stays null, which gives that chip no icon and a narrower left inset.
    /// </summary>
    private static Sprite[] Lookup(string[] icons)
    {
        Sprite[] s = new Sprite[icons.Length];
        for (int i = 0; i < icons.Length; i++)
        {
            if (icons[i] != null) s[i] = Icons.Get(icons[i]);
        }
        return s;
    }

    public float Height { get; private set; } = H;
    /// <summary>
    /// Row width at which SetLabels starts a new row; the default never wraps.
    /// </summary>
    public float MaxWidth = float.MaxValue;

    public ChipBar(Transform parent, string name, Sprite[] icons, bool tint, Action<int> onClick)
    {
        _onClick = onClick;
        _tint = tint;

        if (_on == null)
        {
            _on = Skin.Sliced((int)H, Styles.Chip);
            _off = Skin.Sliced((int)H, Styles.ChipOff);
            _hover = Skin.Sliced((int)H, Styles.ChipHover);
        }

        Root = Ui.TL(parent, name, 0f, 0f, 100f, H);
        _chips = new Chip[icons.Length];

        TextStyle st = TextStyles.ChipText;
        for (int ri = 0; ri < icons.Length; ri++)
        {
            // The lambda needs its own copy, because the for-loop variable is one variable shared
            // across iterations and would read as icons.Length by click time.
            int idx = ri;
            Chip r = new Chip();
            r.Root = Ui.TL(Root, "c" + ri, 0f, 0f, 60f, H);
            r.Bg = Ui.Skinned(r.Root, _off, Styles.Chip.Pad);

            // A transparent image that takes raycasts, so hover and click cover the whole chip and
            // not just the icon and text.
            Image cap = Ui.Img(r.Root, null, Palette.Clear);
            cap.raycastTarget = true;
            UIInputHandler ch = r.Root.gameObject.AddComponent<UIInputHandler>();
            ch.m_onPointerEnter = h => { r.Hover = true; Paint(r); };
            ch.m_onPointerExit = h => { r.Hover = false; Paint(r); };
            ch.m_onLeftClick = h =>
            {
                // Clicks are ignored entirely, with no sound, while Plugin.Active is false.
                if (!Plugin.Active) return;
                Click.Play();
                _onClick(idx);
            };

            bool fit = icons[ri] != null;
            if (fit)
            {
                if (tint)
                {
                    r.Icon = Ui.Icon(r.Root, "i", icons[ri], Palette.Brass, 0f, 0.5f, 8f, 0f, 14f);
                    r.Icon.preserveAspect = true;
                }
                else
                {
                    r.Icon = Ui.Img(Ui.Place(Ui.Node(r.Root, "i"), 0f, 0.5f, 9f, 0f, 24f, 17f), icons[ri], Color.white);
                    r.Icon.preserveAspect = true;
                }
            }

            // The left insets 26, 39 and 11 must match the ones SetLabels uses for width, or the
            // text will overflow or leave a gap.
            r.Text = Ui.Label(r.Root, "t", st, 0f, fit ? (tint ? 26f : 39f) : 11f,
                (H - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);

            _chips[ri] = r;
        }
    }

    private void Paint(Chip c)
    {
        // Hovering wins over both states, so a selected chip under the pointer shows the hover
        // sprite.
        c.Bg.sprite = c.On ? (c.Hover ? _hover : _on) : (c.Hover ? _hover : _off);
        c.Text.color = c.On || c.Hover ? Palette.Parchment : Palette.Hex(0x8c8070);
        // A tint set through SetTint overrides the default icon colours and is dimmed to 60% alpha
        // when the chip is neither selected nor hovered.
        if (c.Icon && c.Tint.HasValue)
            c.Icon.color = c.On || c.Hover ? c.Tint.Value : c.Tint.Value * new Color(1f, 1f, 1f, 0.6f);
        else if (c.Icon)
            c.Icon.color = _tint ? (c.On || c.Hover ? Palette.Brass : Palette.Hex(0x8c8070))
                                 : (c.On || c.Hover ? Color.white : new Color(1f, 1f, 1f, 0.55f));
    }

    /// <summary>
    /// labels must have at least one entry per chip. Example with MaxWidth 150 and widths 60, 70
    /// and 50: chips sit at x 0 and 66, the third would end at 192, so it wraps to x 0 at y 34.
    /// That gives Width 136 and Height 62.
    /// </summary>
    public void SetLabels(string[] labels)
    {
        float x = 0f, y = 0f, widest = 0f;
        for (int i = 0; i < _chips.Length; i++)
        {
            Chip c = _chips[i];
            c.Text.text = labels[i];

            bool hide = Show != null && i < Show.Length && !Show[i];
            // SetActive is called only when the state actually changes.
            if (c.Root.gameObject.activeSelf == hide) c.Root.gameObject.SetActive(!hide);
            if (hide) continue;

            // Width is the left inset, the measured label and 11 units of right padding, rounded
            // up.
            c.Width = Mathf.Ceil((c.Icon ? (_tint ? 26f : 39f) : 11f)
                + Ui.Measure(c.Text, labels[i]).x + 11f);
            // The x > 0 check keeps a chip wider than MaxWidth on its own row instead of wrapping
            // before it.
            if (x > 0f && x + c.Width > MaxWidth) { x = 0f; y += H + Gap; }
            c.Root.sizeDelta = new Vector2(c.Width, H);
            c.Root.anchoredPosition = new Vector2(x, -y);
            x += c.Width + Gap;
            // The trailing gap is left out of the widest row. If every chip is hidden, Width stays
            // 0 and Height is H.
            if (x - Gap > widest) widest = x - Gap;
        }
        Width = widest;
        Height = y + H;
        Root.sizeDelta = new Vector2(Width, Height);
    }

    public void SetIcon(int i, string name)
    {
        Chip c = _chips[i];
        // Chips built without an icon ignore this.
        if (c.Icon) c.Icon.sprite = Icons.Get(name);
    }

    public void SetTint(int i, Color c) { _chips[i].Tint = c; Paint(_chips[i]); }

    /// <summary>
    /// Any index outside the chip range, such as -1, turns every chip off.
    /// </summary>
    public void SetOn(int index)
    {
        for (int i = 0; i < _chips.Length; i++)
        {
            Chip c = _chips[i];
            c.On = i == index;
            Paint(c);
        }
    }
}
