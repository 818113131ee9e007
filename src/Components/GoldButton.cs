using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>The main action button: a gold plate with a centred caption, or the dark plate for
/// the secondary action beside it. It can show a progress fill while its action runs.</summary>
public sealed class GoldButton
{
    private const float PadX = 16f, PadY = 10f;

    public readonly RectTransform Root;
    public readonly TextMeshProUGUI Text;
    /// <summary>No click sound, for a button that forwards to one that plays its own.</summary>
    public bool Silent;

    private readonly Image _bg;
    private readonly Sprite _normal, _hover;
    private readonly TextStyle _style;
    private readonly RectTransform _prog;
    private readonly float _baseH;
    private CanvasGroup _group;
    private Color? _textColor;
    private string _last;
    private bool _on = true;

    public GoldButton(Transform parent, string name, float width, Action onClick, float height = 50f,
                      bool dark = false, TextStyle textStyle = null)
    {
        _baseH = height;
        Root = Ui.TL(parent, name, 0, 0, width, height);

        BoxStyle box = dark ? Styles.BtnDark : Styles.Btn;
        BoxStyle hover = dark ? Styles.BtnDarkHover : Styles.BtnHover;
        int h = Mathf.RoundToInt(height);
        _normal = Skin.Sliced(h, box, hover.Pad);
        _hover = Skin.Sliced(h, hover, hover.Pad);
        _bg = Ui.Skinned(Root, _normal, hover.Pad, true);
        Ui.Img(Root, null, Palette.Clear).raycastTarget = true;

        // The progress fill sits over the plate and under the caption; hidden until SetProgress.
        _prog = Ui.Stretch(Root, "prog");
        Ui.Fill(_prog, box.Radius, new Color(0f, 0f, 0f, 0.22f), new Color(0f, 0f, 0f, 0.22f));
        _prog.gameObject.SetActive(false);

        _style = textStyle ?? (dark ? TextStyles.BtnDarkText : TextStyles.BtnText);
        RectTransform tr = Ui.Stretch(Root, "t");
        tr.offsetMin = new Vector2(PadX, 0f);
        tr.offsetMax = new Vector2(-PadX, 0f);
        Text = Ui.Text(tr, _style, TextAlignmentOptions.Center);
        // A caption longer than the button wraps; Prefer gives the height it then needs.
        Text.textWrappingMode = TextWrappingModes.Normal;

        UIInputHandler ih = Root.gameObject.AddComponent<UIInputHandler>();
        ih.m_onPointerEnter = _ => { if (_on) _bg.sprite = _hover; };
        ih.m_onPointerExit = _ => _bg.sprite = _normal;
        ih.m_onLeftClick = _ =>
        {
            if (!_on) return;
            if (!Silent) Click.Play();
            onClick();
        };
    }

    /// <summary>The caption colour in place of the style's; null goes back to the style's.</summary>
    public Color? TextColor
    {
        get => _textColor;
        set { _textColor = value; Text.color = value ?? _style.Color; }
    }

    public void SetLabel(string label)
    {
        if (label == _last && _last != null) return;
        _last = label;
        Text.text = label ?? "";
    }

    public void SetWidth(float w)
    {
        Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
    }

    public void SetHeight(float h)
    {
        Root.sizeDelta = new Vector2(Root.sizeDelta.x, h);
    }

    /// <summary>A disabled button fades and ignores clicks.</summary>
    public void SetEnabled(bool on)
    {
        if (_on == on && _group) return;
        _on = on;
        if (!_group) _group = Root.gameObject.AddComponent<CanvasGroup>();
        _group.alpha = on ? 1f : 0.4f;
        if (!on) _bg.sprite = _normal;
    }

    /// <summary>0..1 fills the plate from the left; below 0 hides the fill.</summary>
    public void SetProgress(float p)
    {
        bool show = p >= 0f;
        if (_prog.gameObject.activeSelf != show) _prog.gameObject.SetActive(show);
        if (show) _prog.anchorMax = new Vector2(Mathf.Clamp01(p), 1f);
    }

    /// <summary>The height the button needs to show this caption wrapped at its current width.</summary>
    public float Prefer(string text)
    {
        float h = Ui.Measure(Text, text, Root.sizeDelta.x - PadX * 2f, 0f).y;
        return Mathf.Max(_baseH, Mathf.Ceil(h + PadY * 2f));
    }
}
