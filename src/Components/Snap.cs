/*
 * Records undo steps that put UI objects back as they were. Rect, Text and Img each read an
 * object's current properties into locals and queue a closure that writes them back, and Add
 * queues any other step. Restore runs the queue newest first and then empties it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components;

/// <summary>Snapshot — captures an object's layout and style properties, then restores them in reverse order.</summary>
public sealed class Snap
{
    /// <summary>
    /// Steps run last-in first-out, so when one object is recorded twice, the older capture is
    /// applied last and wins.
    /// </summary>
    private readonly List<Action> _undo = new List<Action>(32);

    public void Add(Action a) => _undo.Add(a);

    public void Rect(RectTransform rt)
    {
        if (!rt) return;
        Transform parent = rt.parent;
        int sib = rt.GetSiblingIndex();
        Vector2 aMin = rt.anchorMin, aMax = rt.anchorMax, piv = rt.pivot, pos = rt.anchoredPosition, size = rt.sizeDelta;
        Vector3 scale = rt.localScale;
        _undo.Add(() =>
        {
            // The object may have been destroyed before Restore runs; the step then does nothing.
            if (!rt) return;
            // Reparents only when the parent has changed, keeping local values (worldPositionStays
            // false). The saved sibling index is reapplied only in that case.
            if (rt.parent != parent) { rt.SetParent(parent, false); rt.SetSiblingIndex(sib); }
            rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = piv;
            rt.anchoredPosition = pos; rt.sizeDelta = size; rt.localScale = scale;
        });
    }

    public void Text(TMP_Text t)
    {
        if (!t) return;
        TMP_FontAsset font = t.font;
        Material      mat  = t.fontSharedMaterial;
        float   size  = t.fontSize, sp = t.characterSpacing;
        Color   color = t.color;
        FontStyles style = t.fontStyle;
        TextAlignmentOptions align = t.alignment;
        TextWrappingModes    wrap  = t.textWrappingMode;
        TextOverflowModes    over  = t.overflowMode;
        bool    rich  = t.richText;
        float   ls    = t.lineSpacing;
        bool    ray   = t.raycastTarget;
        _undo.Add(() =>
        {
            if (!t) return;
            t.font = font; t.fontSharedMaterial = mat; t.fontSize = size; t.color = color;
            t.characterSpacing = sp; t.fontStyle = style; t.alignment = align;
            t.textWrappingMode = wrap; t.overflowMode = over; t.richText = rich; t.lineSpacing = ls;
            t.raycastTarget = ray;
        });
    }

    public void Img(Image i)
    {
        if (!i) return;
        bool on = i.enabled;
        Sprite s = i.sprite;
        Color color = i.color;
        Image.Type type = i.type;
        bool ray = i.raycastTarget;
        _undo.Add(() =>
        {
            if (!i) return;
            i.enabled = on; i.sprite = s; i.color = color; i.type = type; i.raycastTarget = ray;
        });
    }

    public void Restore()
    {
        // A step that throws is logged and the rest still run. The list is cleared afterward, so a
        // second Restore does nothing until new steps are recorded.
        for (int a = _undo.Count - 1; a >= 0; a--)
            try { _undo[a](); } catch (Exception e) { Plugin.Log.LogWarning($"Restore step failed: {e.Message}"); }
        _undo.Clear();
    }
}
