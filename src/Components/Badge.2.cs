/*
 * Shows an integer on a fixed-height sliced background and resizes its root to fit. The
 * constructor builds the background and a top-anchored text child. Set updates the text on every
 * change but re-measures the width only when the digit count changes.
 */
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>A small pill showing a number, widened to fit its digits.</summary>
public sealed class Badge
{
    public const int Height = 26;
    private const float MinW = 36f;

    public readonly RectTransform Root;
    public readonly Image Bg;
    private readonly TextMeshProUGUI _text;
    private int _digits;
    private int _last = int.MinValue;

    public float Width { get; private set; } = MinW;

    public Badge(Transform parent, string name, BoxStyle box, TextStyle style)
    {
        Root = Ui.Node(parent, name);
        Root.sizeDelta = new Vector2(MinW, Height);
        Root.gameObject.AddComponent<KeyUnit>();

        Bg = Ui.Skinned(Root, Skin.Sliced(Height, box), box.Pad);
        // Offset from the pill's top edge to the text rect: a 5-unit margin plus the baseline,
        // less the ascender scaled by font size.
        float y = 5f + style.Baseline() - style.Asc * style.Size;
        RectTransform trect = Ui.Node(Root, "text");
        trect.anchorMin = new Vector2(0f, 1f); trect.anchorMax = new Vector2(1f, 1f);
        trect.pivot = new Vector2(0.5f, 1f);
        trect.anchoredPosition = new Vector2(0f, -y);
        trect.sizeDelta = new Vector2(0f, style.Size * 2f);
        _text = Ui.Text(trect, style, TextAlignmentOptions.Top);
    }

    public void Set(int value)
    {
        if (value == _last) return;
        _last = value;

        string s = value.ToString();
        _text.text = s;

        // At least three digits are reserved, so 0 to 999 share one width, and so does -5 (two
        // characters, raised to three).
        int digits = Mathf.Max(3, s.Length);
        if (digits == _digits) return;
        _digits = digits;

        // Width is measured on a run of zeros of that length rather than on the real text, so 1234
        // and 9999 both measure "0000". 18 units of padding are added, and anything under MinW is
        // clamped up to it.
        float w = Ui.Measure(_text, new string('0', digits)).x + 18f;
        Width = w < MinW ? MinW : Mathf.Ceil(w);
        Root.sizeDelta = new Vector2(Width, Height);
    }
}
