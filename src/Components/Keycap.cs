using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>A key's name on a small raised box, widened to fit the name.</summary>
public sealed class Keycap
{
    public readonly RectTransform Root;
    /// <summary>The widest the cap grows; a longer name is cut with an ellipsis.</summary>
    public float MaxW = float.MaxValue;

    private readonly Image _bg;
    private readonly TextMeshProUGUI _text;
    private readonly int _h;
    private readonly float _minW, _padX;
    private string _last;
    private float _lastMax = -1f;

    public Keycap(Transform parent, string name, int height, float minWidth, float padX, BoxStyle box, TextStyle text)
    {
        _h = height;
        _minW = minWidth;
        _padX = padX;
        Root = Ui.TL(parent, name, 0, 0, minWidth, height);
        _bg = Ui.Skinned(Root, Skin.Sliced(height, box), box.Pad, true);
        _text = Ui.Text(Ui.Stretch(Root, "t"), text, TextAlignmentOptions.Center);
        _text.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// <summary>Shows the name and sizes the cap to it at once, so the caller can read the width.</summary>
    public void Set(string label)
    {
        if (label == _last && MaxW == _lastMax) return;
        _last = label;
        _lastMax = MaxW;
        _text.text = label;
        // One key letter keeps the square minimum; a name gets the padding on both sides.
        float w = Mathf.Max(_minW, Mathf.Ceil(Ui.Measure(_text, label).x + _padX * 2f));
        Root.sizeDelta = new Vector2(Mathf.Min(w, MaxW), _h);
    }

    /// <summary>Colours the name, e.g. in a gamepad button's colour.</summary>
    public void Tint(Color c)
    {
        _text.color = c;
    }

    /// <summary>Plain shows the name without its box.</summary>
    public void SetPlain(bool plain)
    {
        _bg.enabled = !plain;
    }
}
