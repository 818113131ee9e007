/*
 * Mirrors a set of Unity Toggles as styled rows, taken each Tick from a fixed list or from a
 * container's active Toggle children. Tick collects the active toggles and binds rows to them by
 * index. It grows a row pool that never shrinks, hiding spare rows, fades new rows in with a
 * stagger, eases the pip and hover values, and stacks rows to set Height. Clicking a row can only
 * turn its toggle on.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;

namespace LanlaNia.Mods.EnchantTable;

/// <summary>
/// Shows a set of the mod's toggles as styled rows:
///   click        → toggle.isOn = true
///   disabled     → the row's label is dimmed and clicks do nothing.
///   selected     → the row's dot fills in and the pill switches to its "on" sprite.
/// Each row takes its text (and, optionally, its colour) from the toggle's own label.
/// </summary>
internal sealed class ToggleList
{
    public readonly RectTransform Root;
    public float Height { get; private set; }
    private readonly List<Item> _items = new(8);
    private readonly List<Toggle> _toggles = new(8);
    /// <summary>
    /// Starts at -1, so the first Tick counts as a rebuild even with no toggles.
    /// </summary>
    private int _children = -1;
    private readonly Transform _cont;
    /// <summary>
    /// When this list is given, the container is ignored.
    /// </summary>
    private readonly IList<Toggle> _fixed;
    private readonly float _w, _rowH, _gap;
    private readonly Sprite _off, _on;
    private readonly bool _color;

    /// <summary>
    /// Root starts one row tall, and Tick resizes it. sourceColor colours the pip and label from
    /// the source label via Kit.NameColor, and keeps selected labels from turning gold.
    /// </summary>
    public ToggleList(Transform parent, float x, float y, float w, float rowH, float gap, IList<Toggle> fixedList, Transform container, bool sourceColor = false)
    {
        _color = sourceColor;
        _w = w; _rowH = rowH; _gap = gap; _fixed = fixedList; _cont = container;
        Root = Ui.TL(parent, "toggles", x, y, w, rowH);
        _off = Skin.Sliced(48, Kit.PillOff);
        _on = Skin.Sliced(48, Kit.PillOn);
    }

    /// <summary>
    /// Checks activeSelf only, not the parents' state. In container mode, only direct children that
    /// carry a Toggle themselves are taken.
    /// </summary>
    private void Collect()
    {
        _toggles.Clear();
        if (_fixed != null)
        {
            // Only the visible toggles count.
            for (int i = 0; i < _fixed.Count; i++)
                if (_fixed[i] && _fixed[i].gameObject.activeSelf) _toggles.Add(_fixed[i]);
            return;
        }
        for (int i = 0; i < _cont.childCount; i++)
        {
            Transform c = _cont.GetChild(i);
            Toggle t = c.GetComponent<Toggle>();
            if (t && c.gameObject.activeSelf) _toggles.Add(t);
        }
    }

    /// <summary>
    /// The pip starts at scale 0 and grows as the toggle turns on. Only the background receives
    /// raycasts, and the handler sits on the row root.
    /// </summary>
    private Item Make()
    {
        Item it = new Item();
        it.Root  = Ui.TL(Root, "t", 0, 0, _w, _rowH);
        it.Group = it.Root.gameObject.AddComponent<CanvasGroup>();
        it.Bg    = Ui.Img(it.Root, _off); it.Bg.type = Image.Type.Sliced; it.Bg.raycastTarget = true;
        it.Dot   = Ui.Img(Ui.TL(it.Root, "d", 14, (_rowH - 14) * 0.5f, 14, 14),
            Skin.Circle(14, new BoxStyle(7, new Color(0, 0, 0, 0.4f), Palette.Rgba(214, 178, 110, 0.55f), 1.2f)));
        it.Dot.raycastTarget = false;
        it.Pip  = Ui.Img(Ui.TL(it.Root, "d2", 18, (_rowH - 6) * 0.5f, 6, 6),
            Skin.Circle(6, new BoxStyle(3, Palette.Gold, Palette.Clear, 0)));
        it.Pip.raycastTarget = false;
        it.Pip.rectTransform.localScale = Vector3.zero;
        it.Label = Kit.Label(it.Root, "l", Kit.Chip, 38, 0, _w - 38 - 12, _rowH, TextAlignmentOptions.Left);
        it.Label.richText = true;
        it.Label.textWrappingMode = TextWrappingModes.Normal;
        Item item = it;
        UIInputHandler handler = it.Root.gameObject.AddComponent<UIInputHandler>();
        handler.m_onPointerEnter = _ => item.Hovered = true;
        handler.m_onPointerExit  = _ => item.Hovered = false;
        handler.m_onLeftClick = _ =>
        {
            // A click on a toggle that is already on, or not interactable, does nothing.
            if (item.Toggle && item.Toggle.interactable && !item.Toggle.isOn) El.Clicked(() => item.Toggle.isOn = true);
        };
        return it;
    }

    public void Tick(float dt)
    {
        if (_fixed == null && !_cont) return;
        Collect();
        bool rebuilt = _toggles.Count != _children;
        if (rebuilt)
        {
            _children = _toggles.Count;
            // New rows start transparent. Their delay follows pool position: rows 0, 1 and 2 wait
            // 0, 0.04 and 0.08 s.
            while (_items.Count < _toggles.Count) { Item it = Make(); it.Appear = 0; it.Group.alpha = 0; it.Delay = _items.Count * 0.04f; _items.Add(it); }
        }
        for (int i = 0; i < _items.Count; i++)
        {
            Item it = _items[i];
            bool show = i < _toggles.Count;
            if (it.Root.gameObject.activeSelf != show) it.Root.gameObject.SetActive(show);
            if (!show) { it.Toggle = null; continue; }
            Toggle t = _toggles[i];
            // Binding a different toggle resets the cached text and restarts the fade-in.
            if (it.Toggle != t) { it.Toggle = t; it.Src = Lbl.In(t); it.Last = null; it.Appear = 0; it.Delay = i * 0.04f; }
            if (it.Appear < 1f)
            {
                // Appear rises at 5 per second, so the fade takes 0.2 s. Alpha is 1-(1-a)^2, which
                // eases out: a of 0.5 gives 0.75.
                if (it.Delay > 0) it.Delay -= dt;
                else { it.Appear = Mathf.MoveTowards(it.Appear, 1f, dt * 5f); it.Group.alpha = 1 - (1 - it.Appear) * (1 - it.Appear); }
            }
            string text = it.Src ? Kit.Plain(it.Src.Text) : "";
            if (text != it.Last) { it.Last = text; it.Label.text = text; }
            Color dot = _color && it.Src ? Kit.NameColor(it.Src.Color) : Palette.Parchment;
            float on = t.isOn ? 1f : 0f;
            float hv = it.Hovered && t.interactable ? 1f : 0;
            if (it.On != on)
            {
                it.On = Kit.Ease(it.On, on, 16, dt);
                it.Pip.rectTransform.localScale = Vector3.one * it.On;
            }
            if (it.Hover != hv) it.Hover = Kit.Ease(it.Hover, hv, 16, dt);
            // The background switches to the on sprite once the eased value passes 0.5.
            Sprite sp = it.On > 0.5f ? _on : _off;
            if (it.Bg.sprite != sp) it.Bg.sprite = sp;
            if (_color && it.Pip.color != dot) it.Pip.color = dot;
            // Label colour blends toward parchment by up to half on hover. Non-interactable rows
            // drop to 0.45 alpha.
            Color c = t.isOn && !_color ? Palette.Gold : Color.Lerp(dot, Palette.Parchment, it.Hover * 0.5f);
            if (!t.interactable) c.a = 0.45f;
            if (it.Label.color != c) it.Label.color = c;
            // Rows stack at -(i*(rowH+gap)); with rowH 30 and gap 4, row 2 sits at -68.
            if (rebuilt || it.Root.anchoredPosition.y != -(i * (_rowH + _gap))) it.Root.anchoredPosition = new Vector2(0, -(i * (_rowH + _gap)));
        }
        // There is no gap after the last row: 3 rows of 30 with gap 4 give 98, and no rows give 0.
        Height = Mathf.Max(0, _toggles.Count) * (_rowH + _gap) - (_toggles.Count > 0 ? _gap : 0);
        if (Root.sizeDelta.y != Height) Root.sizeDelta = new Vector2(_w, Height);
    }

    public int Count => _toggles.Count;

    private sealed class Item
    {
        public RectTransform Root; public Image Bg, Dot, Pip; public TextMeshProUGUI Label; public CanvasGroup Group;
        public Toggle Toggle; public Lbl Src; public float On, Hover, Appear = 1, Delay; public bool Hovered; public string Last;
    }
}
