using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>A compact numeric stepper: chip <c>[−][v][+]</c>, with an amount-aware max button.</summary>
/// <remarks>
/// The root has no layout group; each cell is placed by hand and the root sizes to fit.
/// </remarks>
public sealed class Stepper
{
    public readonly RectTransform Root;
    public     float Width { get; private set; }

    public const float H = 36f;
    private static Sprite _off, _hover;

    private readonly Btn      _minus, _plus, _max, _reset;
    private readonly TextMeshProUGUI _value;
    private readonly Action<int>  _step;
    private readonly Action       _onMax, _onReset;

    /// <summary>A control is faded while it cannot act.</summary>
    private          bool  _canMinus = true, _canPlus = true;
    private          string _last;

    public Stepper(Transform parent, string name, Action<int> onStep, Action onMax, Action onReset)
    {
        _step     = onStep;
        _onMax    = onMax;
        _onReset  = onReset;

        // The chip sprites are static and built on the first stepper, then shared by every later
        // one.
        if (!_off)
        {
            _off   = Skin.Sliced(36, Styles.ChipOff);
            _hover = Skin.Sliced(36, Styles.ChipHover);
        }

        // Width 100 is a placeholder until SetMaxLabel sizes the root to its cells.
        Root = Ui.TL(parent, name, 0, 0, 100, H);

        _minus = Make("minus", "minus", -1);
        _plus  = Make("plus",  "plus",   1);
        _max   = Make("max",   null,     0);
        // dir 2 marks reset; the click handler treats 0 as max, 2 as reset and ±1 as a step.
        _reset = Make("reset", "reset",  2);

        TextStyle style = TextStyle.SemiBold(17f, Palette.Gold);
        _value = Ui.Label(Root, "v", style, 0, ValueW, (H - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f),
                          ValueW, TextAlignmentOptions.Top);

        TextStyle chip = TextStyles.ChipText;
        _max.Text = Ui.Label(_max.Root, "t", chip, 0, 0, (H - chip.Size * 1.3f) * 0.5f + chip.Baseline(1.3f),
                             100, TextAlignmentOptions.Top);

        // Cells sit at x 0 (minus), 40 (value) and 84 (plus): the 36 minus cell, then the 40 value
        // cell, then a 4 gap.
        _plus.Root.anchoredPosition = new Vector2(PlusX, 0);
    }

    // ── cell width / gap / value width ───────────────────────────────────────────
    // The ± buttons stay a square 36, the amount button grows with its text, the gap is 4.
    private const float Cell = H, ValueW = 40f, Gap = 4f, PlusX = 84f;

    private Btn Make(string name, string icon, int dir)
    {
        Btn b = new Btn();
        b.Root  = Ui.TL(Root, name, 0, 0, Cell, H);
        b.Bg    = Ui.Skinned(b.Root, _off, Styles.ChipOff.Pad);
        // The group is what fades a button that cannot act.
        b.Group = b.Root.gameObject.AddComponent<CanvasGroup>();
        Ui.Img(b.Root, null, Palette.Clear).raycastTarget = true;

        if (icon != null)
        {
            b.Icon = Ui.Icon(b.Root, "i", Icons.Get(icon), Palette.Brass, 0.5f, 0.5f, 0, 0, 14);
            b.Icon.preserveAspect = true;
        }

        UIInputHandler h = b.Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => { b.Hover = true;  b.Bg.sprite = _hover; };
        h.m_onPointerExit  = _ => { b.Hover = false; b.Bg.sprite = _off; };
        h.m_onLeftClick    = _ =>
        {
            // A button faded below full alpha ignores clicks, so SetLimits is also what disables
            // them.
            if (!Plugin.Active || b.Group.alpha < 1f) return;
            Click.Play();
            if      (dir == 0) _onMax();
            else if (dir == 2) _onReset();
            else               _step(dir * StepKeys.Craft);
        };
        return b;
    }

    public void SetMaxLabel(string text)
    {
        // Skipping an unchanged label avoids measuring the text again every frame.
        if (text == _last) return;
        _last = text;
        _max.Text.text = text;

        // The amount button sizes to its text; the reset cell after it slides along.
        float w = Mathf.Ceil(Ui.Measure(_max.Text, text).x + 20f);
        // startX is 84 + 36 + 4 = 124.
        float startX = PlusX + Cell + Gap;                              // past the plus and a gap
        _max.Root.anchoredPosition = new Vector2(startX, 0);
        _max.Root.sizeDelta        = new Vector2(w, H);
        _max.Text.rectTransform.sizeDelta = new Vector2(w, _max.Text.rectTransform.sizeDelta.y);
        _reset.Root.anchoredPosition = new Vector2(startX + w + Gap, 0);

        // With w 51 the total is 124 + 51 + 4 + 36 = 215.
        Width = startX + w + Gap + Cell;
        Root.sizeDelta = new Vector2(Width, H);
    }

    public void SetValue(int v)
    {
        string s = v.ToString();
        if (_value.text != s) _value.text = s;
    }

    /// <summary>Fades the ± and amount buttons when they cannot act.</summary>
    public void SetLimits(bool canMinus, bool canPlus)
    {
        if (canMinus != _canMinus)
        {
            _canMinus = canMinus;
            _minus.Group.alpha = canMinus ? 1f : 0.4f;
            // Reset shares the minus state: when the value cannot go down there is nothing to
            // reset.
            _reset.Group.alpha = canMinus ? 1f : 0.4f;
        }
        if (canPlus != _canPlus)
        {
            _canPlus = canPlus;
            _plus.Group.alpha = canPlus ? 1f : 0.4f;
            // Max shares the plus state: when the value cannot go up, max cannot act.
            _max.Group.alpha  = canPlus ? 1f : 0.4f;
        }
    }

    private sealed class Btn
    {
        public RectTransform Root;
        public Image         Bg, Icon;
        public TextMeshProUGUI Text;
        public CanvasGroup   Group;
        public bool          Hover;
    }
}
