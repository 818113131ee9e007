using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Components;

/// <summary>The gamepad focus: a gold ring that glides to the focused element and fades when
/// nothing is focused. Target or Hide each frame, then Tick.</summary>
public sealed class FocusRing
{
    private const float Grow = 3f;
    private const float Speed = 20f;

    private static Sprite _sprite;
    private static readonly BoxStyle Style = new BoxStyle(8f, Palette.Clear, Palette.Gold, 2f)
        .With(Shadow.Glow(8f, Palette.Rgba(230, 199, 124, 0.35f)));
    private static readonly Vector3[] Corners = new Vector3[4];

    private readonly RectTransform _ring;
    private readonly Image _img;
    private Vector2 _pos, _size, _toPos, _toSize;
    private float _alpha, _toAlpha;

    public FocusRing(Transform parent, string name)
    {
        if (!_sprite) _sprite = Skin.Sliced(32, Style);
        _ring = Ui.Node(parent, name);
        _ring.anchorMin = _ring.anchorMax = _ring.pivot = new Vector2(0.5f, 0.5f);
        _img = Ui.Skinned(_ring, _sprite, Style.Pad, true);
        _img.color = new Color(1f, 1f, 1f, 0f);
        _ring.gameObject.SetActive(false);
    }

    public void Target(RectTransform rt)
    {
        if (!rt) { Hide(); return; }
        rt.GetWorldCorners(Corners);
        TargetWorld(Corners[0], Corners[2]);
    }

    /// <summary>Rings the box between two world-space corners.</summary>
    public void TargetWorld(Vector3 min, Vector3 max)
    {
        if (!_ring) return;
        var parent = (RectTransform)_ring.parent;
        Vector2 a = parent.InverseTransformPoint(min);
        Vector2 b = parent.InverseTransformPoint(max);
        // Anchored at the parent's centre, so positions are taken from there.
        _toPos = (a + b) * 0.5f - parent.rect.center;
        _toSize = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)) + new Vector2(Grow * 2f, Grow * 2f);
        _toAlpha = 1f;
        // Appearing from nothing it starts on the target rather than gliding in from the old spot.
        if (_alpha <= 0f) { _pos = _toPos; _size = _toSize; }
    }

    public void Hide()
    {
        _toAlpha = 0f;
    }

    public void Tick()
    {
        if (!_ring) return;
        float dt = Time.unscaledDeltaTime;
        float k = 1f - Mathf.Exp(-Speed * dt);
        _pos = Vector2.Lerp(_pos, _toPos, k);
        _size = Vector2.Lerp(_size, _toSize, k);
        _alpha = Mathf.MoveTowards(_alpha, _toAlpha, dt * 8f);
        bool on = _alpha > 0f;
        if (_ring.gameObject.activeSelf != on) _ring.gameObject.SetActive(on);
        if (!on) return;
        // Drawn over the rest of the parent, whatever was added after it.
        if (_ring.GetSiblingIndex() != _ring.parent.childCount - 1) _ring.SetAsLastSibling();
        _ring.anchoredPosition = _pos;
        _ring.sizeDelta = _size;
        _img.color = new Color(1f, 1f, 1f, _alpha);
    }
}
