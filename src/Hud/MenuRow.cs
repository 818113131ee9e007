/*
 * Builds a clickable menu entry: a clear, full-size image catches pointer events that set Hover or
 * run the click callback, above a label and an optional gold rule. Tick eases a hover value toward
 * 1 when the row is hovered or selected, which tints the label and widens the rule. The owner
 * calls Set to size the row, At to place it and Tick every frame. SetEnabled and Set reset the
 * hover value so the next Tick repaints.
 */
using System;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;

// Big display text + short bottom rule that grows on hover.
public sealed class MenuRow
{
    public readonly RectTransform Root;
    public readonly TextMeshProUGUI Label;
    public bool Left { get; private set; }
    private readonly RectTransform _line;
    private readonly Action _click;
    /// <summary>
    /// -1 means "no value yet": it never equals 0 or 1, so the next Tick repaints, and it jumps
    /// straight to the target without easing.
    /// </summary>
    private float _k = -1;

    public bool Hover, Selected;
    public bool Enabled { get; private set; } = true;

    /// <summary>
    /// Resetting _k makes the next Tick apply the dimmed or restored alpha at once.
    /// </summary>
    public void SetEnabled(bool on) { if (on == Enabled) return; Enabled = on; _k = -1; }

    public Color Color = Palette.Parchment;
    public float Size = 20;

    public MenuRow(Transform parent, string name, Action click, bool line = true)
    {
        _click = click;
        Root = Ui.Node(parent, name);
        Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(.5f, 0);
        // The clear image makes the whole row rect a raycast target, so hover and click also cover
        // the padding around the glyphs.
        Ui.Img(Root, color: Palette.Clear).raycastTarget = true;
        var style = TextStyle.Display(20, Palette.Parchment, 6f);
        Label = Ui.Text(Ui.Stretch(Root, "t", 0), style, TextAlignmentOptions.Center);
        Label.textWrappingMode = TextWrappingModes.NoWrap;
        Label.overflowMode = TextOverflowModes.Overflow;
        Label.raycastTarget = false;
        Label.richText = true;
        // The rule is optional, so every later use checks _line first.
        if (line)
        {
            _line = Ui.Place(Ui.Node(Root, "line"), .5f, 0, 0, 2, 0, 1.5f);
            Ui.Img(_line, color: Palette.Gold).raycastTarget = false;
        }
        var h = Root.gameObject.AddComponent<UIInputHandler>();
        h.m_onPointerEnter = _ => Hover = true;
        h.m_onPointerExit = _ => Hover = false;
        // A disabled row still tracks Hover but ignores clicks and plays no sound.
        h.m_onLeftClick = _ => { if (!Enabled) return; Click.Play(); _click?.Invoke(); };
    }

    public float Width => Root.sizeDelta.x;

    // Flips which side this row
    // sits on: anchor + pivot + label alignment + rule move together (they're all
    // anchored to Root's edge, so changing just one looks wrong).
    public void SetLeft(bool left)
    {
        if (left == Left) return;
        Left = left;
        var a = new Vector2(left ? 0 : .5f, 0);
        Root.anchorMax = Root.pivot = Root.anchorMin = a;
        Label.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
        // Only the horizontal offset is zeroed; the vertical one keeps the lift that SetTag
        // applied.
        if (_line) { _line.anchorMax = _line.pivot = _line.anchorMin = a; _line.anchoredPosition = new Vector2(0, _line.anchoredPosition.y); }
        if (_tag) { var tr = _tag.rectTransform; tr.anchorMax = tr.pivot = tr.anchorMin = a; _tag.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center; }
    }

    // Small caption line under the label
    // (empty = hidden; the node is built on first use).
    private TextMeshProUGUI _tag;

    public void SetTag(string text)
    {
        // A non-empty tag lifts the label's bottom and the rule by 13 units, for example moving
        // the rule from y 2 to y 15.
        float shift = string.IsNullOrEmpty(text) ? 0 : 13;
        var lr = (RectTransform)Label.transform;
        if (lr.offsetMin.y != shift) lr.offsetMin = new Vector2(0, shift);
        if (_line && _line.anchoredPosition.y != 2 + shift) _line.anchoredPosition = new Vector2(0, 2 + shift);
        // Hiding only deactivates the node, which is kept for reuse.
        if (string.IsNullOrEmpty(text)) { if (_tag && _tag.gameObject.activeSelf) _tag.gameObject.SetActive(false); return; }
        if (!_tag)
        {
            var tag = Ui.Node(Root, "tag");
            // A new tag takes the current side; after that, SetLeft keeps it in step.
            tag.anchorMin = tag.anchorMax = tag.pivot = new Vector2(Left ? 0 : .5f, 0);
            tag.anchoredPosition = new Vector2(0, 1);
            tag.sizeDelta = new Vector2(320, 14);
            _tag = Ui.Text(tag, TextStyle.Medium(10.5f, Palette.Rgba(169, 156, 134, .8f)), Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center);
            _tag.characterSpacing = 2;
            _tag.fontStyle = FontStyles.UpperCase;
            _tag.raycastTarget = false;
        }
        if (!_tag.gameObject.activeSelf) _tag.gameObject.SetActive(true);
        if (_tag.text != text) _tag.text = text;
    }

    // spacing == -1 keeps the label's own
    public void Set(string text, float size, Color color, float height, float spacing = -1)
    {
        if (spacing >= 0 && Label.characterSpacing != spacing) Label.characterSpacing = spacing;
        if (Label.text != text) Label.text = text;
        Size = size; Color = color;
        Label.fontSize = size;
        // Width is the preferred text width rounded up plus 24 of padding; for example, 151.2
        // becomes 152 + 24 = 176.
        float w = Mathf.Ceil(Label.GetPreferredValues(text, 4000, 200).x) + 24;
        Root.sizeDelta = new Vector2(w, height);
        _k = -1;
    }

    public void At(float x, float y) { if (Root.anchoredPosition.x != x || Root.anchoredPosition.y != y) Root.anchoredPosition = new Vector2(x, y); }

    // _k moves 0..1 toward hot and is eased (smoothstep); color + rule read it.
    public void Tick(float dt)
    {
        float tk = (Hover || Selected) && Enabled ? 1 : 0;
        // Once settled, Tick returns early, which is why Set and SetEnabled reset _k to force a
        // repaint.
        if (_k == tk) return;
        // A rate of dt × 9 means a full 0→1 change takes about 1/9 of a second.
        _k = _k < 0 ? tk : Mathf.MoveTowards(_k, tk, dt * 9);
        // Smoothstep eases both ends; for example, _k = 0.25 gives e = 0.15625 and _k = 0.5 gives
        // 0.5.
        float e = _k * _k * (3 - 2 * _k);
        // Labels of size 28 or more blend toward the brighter colour instead of gold.
        var c = Color.Lerp(Color, Size >= 28 ? Bright : Palette.Gold, e);
        if (!Enabled) c.a *= .35f;
        Label.color = c;
        // At full hover the rule spans 60% of the text width without the padding; for example, a
        // width of 176 gives (176 − 24) × 0.6 = 91.2.
        if (_line) _line.sizeDelta = new Vector2((Root.sizeDelta.x - 24) * .6f * e, 1.5f);
    }

    private static readonly Color Bright = Palette.Rgba(255, 236, 190);
}
