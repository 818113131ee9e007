using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>The switch.</summary>
/// <remarks>One object for every toggle, so they all share the same colours and paddings.</remarks>
public sealed class SwitchBox
{
    public const float W = 40f, H = 22f, Knob = 16f, Inset = 3f, Over = 2f;

    private static Sprite _off, _onSprite, _knobSprite;

    public readonly RectTransform Root;
    private readonly Image      _on;
    private readonly RectTransform _knob;
    private float _x, _target;
    private bool  _value, _init;
    private CanvasGroup _group;
    private readonly Action<bool> _onChange;

    /// <summary>The track sprite for either state.</summary>
    public static Sprite Track(bool on)
    {
        Warm();
        return on ? _onSprite : _off;
    }

    /// <summary>The knob's sprite — a parchment circle.</summary>
    public static Sprite KnobSprite { get { Warm(); return _knobSprite; } }

    /// <summary>A sliced image showing the track for either state.</summary>
    public static UnityEngine.UI.Image TrackImage(RectTransform rt, bool on)
    {
        UnityEngine.UI.Image i = Ui.Img(rt, Track(on), Color.white);
        i.type = UnityEngine.UI.Image.Type.Sliced;
        // A multiplier of 2 draws the 2x-scaled borders at their normal on-screen size.
        i.pixelsPerUnitMultiplier = 2f; // the sprites are built at twice the size
        return i;
    }

    /// <summary>Builds the cached track and knob sprites once.</summary>
    private static void Warm()
    {
        // One null check covers all three sprites, as Warm builds them together.
        if (_off) return;
        _off       = Skin.Sliced(44, Styles.SwitchOff.Scaled(2f), 0);
        _onSprite  = Skin.Sliced(44, Styles.SwitchOn.Scaled(2f),  0);
        _knobSprite= Skin.Circle(32, new BoxStyle(Knob, Palette.Parchment, Palette.Clear, 0f), 0);
    }

    public SwitchBox(Transform parent, string name, Action<bool> onChange)
    {
        _onChange = onChange;
        Root      = Ui.TL(parent, name, 0, 0, W, H);

        // The off track always draws; the on-track is faded over it.
        Image off = TrackImage(Root, false);
        off.raycastTarget = true;
        _on = TrackImage(Ui.Stretch(Root, "on", 0), true);
        UIInputHandler h = Root.gameObject.AddComponent<UIInputHandler>();
        // Clicking notifies the change callback; Set called from code notifies only when asked.
        h.m_onLeftClick = _ => { if (Plugin.Active && _enabled) { Click.Play(); Set(!_value, true); } };

        _knob = Ui.Place(Ui.Node(Root, "k"), 0, 0.5f, Inset, 0, Knob, Knob);
        Ui.Img(_knob, KnobSprite, Color.white);
    }

    public bool Value => _value;

    /// <summary>Fades the switch and stops it answering when its row is unavailable.</summary>
    public void SetEnabled(bool on)
    {
        // The first call always runs so the canvas group gets created, even when the state is
        // unchanged.
        if (_enabled == on && _group) return;
        _enabled = on;
        if (!_group) _group = Root.gameObject.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = on;
        _group.alpha          = on ? 1f : 0.4f;
        // The on-track is hidden while disabled, so a disabled switch shows the off track whatever
        // its value.
        _on.enabled           = on;
    }

    private bool _enabled = true;

    /// <summary>Sets the value; the first call, or one with animate off, places the knob without gliding.</summary>
    public void Set(bool on, bool notify = false, bool animate = true)
    {
        // Before the first Set the switch has no value shown, so even a call matching the default
        // value must run.
        if (_init && _value == on) return;
        _value  = on;
        // Knob x runs from 3 (off) to 40 - 16 - 3 = 21 (on).
        _target = on ? W - Knob - Inset : Inset;
        if (!_init || !animate) { _init = true; _x = _target; Paint(); }
        if (notify) _onChange?.Invoke(on);
    }

    private void Paint()
    {
        _knob.anchoredPosition = new Vector2(_x, 0);
        Color c = _on.color;
        // The on-track opacity follows the knob: x 12 gives (12 - 3) / 18 = 0.5.
        c.a = Mathf.Clamp01((_x - Inset) / (W - Knob - Inset * 2));
        _on.color = c;
    }

    public void Tick()
    {
        // Tick must be called every frame to animate; the knob only moves when the target differs.
        if (_x == _target) return;
        // Unscaled time keeps the glide going while the game is paused; at 140 per second the 18
        // travel takes about 0.13 s.
        _x = Mathf.MoveTowards(_x, _target, Time.unscaledDeltaTime * 140f);
        Paint();
    }
}
