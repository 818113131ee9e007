/*
 * Builds a fixed-height toolbar chip whose width follows its content. The constructor wires hover,
 * left-click and optional right-click and tooltip handlers onto the root. SetLabel then lays out
 * the icon and label and sets Width, and Stretch can widen the chip past that width afterward.
 * SetEnabled, SetLit and Flat change which background sprite shows and whether clicks act.
 */
using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>A toolbar button — an icon on a chip, with an optional label beside it.</summary>
public sealed class Tb
{
    public const int Height = 36;
    private const float IconW = 38f;

    public readonly RectTransform Root;
    public          float Width { get; private set; }

    private readonly Image      _bg, _icon;
    private readonly TMPro.TextMeshProUGUI _text;
    private readonly Sprite     _normal;
    private          Sprite     _hover;
    /// <summary>
    /// The label's x position and Width both start from this icon space.
    /// </summary>
    private          float      _iconW = IconW;
    private          bool       _on = true;
    private          string     _last;
    private          bool       _init;
    private          bool       _lit;

    public Tb(Transform parent, string name, string icon, Action onClick, Func<Tip> tip = null,
              Action onRight = null)
    {
        Root = Ui.TL(parent, name, 0, 0, IconW, Height);

        int pad = Styles.TbHover.Pad;
        _normal = Skin.Sliced(Height, Styles.Tb, pad);
        _hover  = Skin.Sliced(Height, Styles.TbHover, pad);

        _bg = Ui.Skinned(Root, _normal, pad);
        // A clear, full-size image lets the whole chip catch pointer events, not just the icon.
        Ui.Img(Root, null, Palette.Clear).raycastTarget = true;

        UIInputHandler h = Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => { if (_on) _bg.sprite = _hover; };
        // On exit, a lit button keeps its hover look. Hover itself only shows while the button is
        // enabled.
        h.m_onPointerExit  = _ => _bg.sprite = _lit ? _hover : _normal;
        h.m_onLeftClick    = _ =>
        {
            if (!_on) return;
            Click.Play();
            onClick();
        };
        if (onRight != null) h.m_onRightClick = _ => onRight();

        if (tip != null) Tooltip.Bind(h, Root, tip);

        _icon = Ui.Icon(Root, "i", Icons.Get(icon), Palette.Brass, 0, 0.5f, 14, 0, 16);
        _icon.preserveAspect = true;

        // Parchment keeps the label readable against the bar.
        TextStyle style = TextStyles.SegBtn;
        _text = Ui.Label(Root, "t", style, 0, IconW, (Height - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f),
                          200, TextAlignmentOptions.TopLeft);
        _text.color = Palette.Parchment;
    }

    public void Flat()
    {
        // Only the hover sprite changes, and the background is not repainted, so the new look
        // first shows on the next hover or SetLit.
        _hover = Skin.Sliced(Height, Styles.TbHoverFlat, Styles.TbHover.Pad);
    }

    public void SetEnabled(bool on)
    {
        if (_on == on) return;
        _on = on;
        if (!on) _bg.sprite = _normal;
    }

    /// <summary>Keeps the button in its hover look and gilds the icon while lit.</summary>
    public void SetLit(bool on)
    {
        if (_lit == on) return;
        _lit = on;
        _bg.sprite = on ? _hover : _normal;
        _icon.color = on ? Palette.Gold : Palette.Brass;
    }

    public void SetIcon(string name, bool warn = false)
    {
        _icon.sprite = Icons.Get(name);
        _icon.color  = warn ? Palette.Hex(0xE0B53F) : Palette.Brass;
    }

    /// <summary>Widens the button to at least <paramref name="w"/>, shifting the icon and label
    /// so they stay centred.</summary>
    public void Stretch(float w)
    {
        // Width is not updated here, so repeated calls measure growth from the width SetLabel set.
        // Example: Width 100 and w 121 give shift floor(10.5) = 10, which puts the icon at 24 and
        // the label at 38 + 10 = 48.
        w = Mathf.Max(w, Width);
        float shift = Mathf.Floor((w - Width) * 0.5f);
        RectTransform r = _icon.rectTransform;
        if (_text.gameObject.activeSelf)
        {
            // The icon is pivot-left while a label shows, so both shift by half the growth.
            r.anchoredPosition = new Vector2(14f + shift, 0f);
            _text.rectTransform.anchoredPosition = new Vector2(_iconW + shift, _text.rectTransform.anchoredPosition.y);
        }
        Root.sizeDelta = new Vector2(w, Height);
    }

    public void SetLabel(string label)
    {
        // _init lets the first call through even with a null label, which would otherwise equal
        // the unset _last.
        if (_init && label == _last) return;
        _init = true;
        _last = label;

        RectTransform r = _icon.rectTransform;
        if (label == null)
        {
            _text.gameObject.SetActive(false);
            // Without a label the icon is centre-anchored, so Stretch needs no shift for it.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            Width = _iconW;
        }
        else
        {
            _text.gameObject.SetActive(true);
            _text.text = label;
            _text.rectTransform.anchoredPosition = new Vector2(_iconW, _text.rectTransform.anchoredPosition.y);

            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2(14f, 0f);
            // Example: a label measuring 50.3 gives ceil(38 + 50.3 + 14) = 103.
            Width = Mathf.Ceil(_iconW + Ui.Measure(_text, label).x + 14f);
        }
        Root.sizeDelta = new Vector2(Width, Height);
    }
}
