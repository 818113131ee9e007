/*
 * Draws a row of diamond dots from a count, a lit prefix, one "next" dot and one "lost" dot. Set
 * remembers its last arguments and returns early when nothing changed. Otherwise it creates the
 * four sprites on first use and reuses pooled images, adding new ones only when total exceeds the
 * pool. Surplus images are hidden, not destroyed. Width is recomputed on each call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace LanlaNia.Components;

/// <summary>
///   Row of small diamond dots. Built lazily and resized to the current count; the row's width
///   is exposed so callers can centre it.
/// </summary>
public sealed class Pips
{
    private const float Size = 8f, Step = 13f;

    public readonly RectTransform Root;
    public float Width { get; private set; }

    private Sprite _off, _on, _next, _lost;
    private readonly List<Image> _pips = new(8);
    /// <summary>
    /// Next and lost start at -2 rather than -1, so even a first call with the default arguments
    /// passes the change check.
    /// </summary>
    private int _lastOn = -1, _lastTotal = -1, _lastNext = -2, _lastLost = -2;

    public Pips(Transform parent, string name)
    {
        Root = Ui.TL(parent, name, 0, 0, 0, 12);
    }

    public void Set(int on, int total, int next = -1, int lost = -1)
    {
        if (on == _lastOn && total == _lastTotal && next == _lastNext && lost == _lastLost) return;
        _lastLost = lost;
        _lastOn = on;
        _lastTotal = total;
        _lastNext = next;
        if (_off == null)
        {
            _off = Theme.Skin.Box((int)Size, (int)Size, Theme.Styles.Pip);
            _on = Theme.Skin.Box((int)Size, (int)Size, Theme.Styles.PipOn);
            _next = Theme.Skin.Box((int)Size, (int)Size, Theme.Styles.PipNext);
            _lost = Theme.Skin.Box((int)Size, (int)Size, Theme.Styles.PipLost);
        }

        for (var i = 0; i < total; i++)
        {
            Image img;
            RectTransform cell;
            if (i < _pips.Count)
            {
                img = _pips[i];
            }
            else
            {
                var slot = Ui.Place(Ui.Node(Root, "p" + i), 0f, .5f, 0, 0, 1, 1);
                var item = Ui.Node(slot, "i");
                item.pivot = item.anchorMin = item.anchorMax = new Vector2(.5f, .5f);
                // The square cell is turned 45 degrees to draw as a diamond.
                item.localRotation = Quaternion.Euler(0, 0, 45);
                img = Ui.Img(item, null, Color.white);
                _pips.Add(img);
            }

            cell = (RectTransform)img.transform.parent;
            // Dot i is centred at i * 13 + 4, so dot 0 sits at 4 and dot 2 at 30.
            cell.anchoredPosition = new Vector2(i * Step + Size * .5f, 0);
            // Lost wins over on, and on wins over next. With on=3, next=3 and lost=1, dot 1 is
            // lost, dots 0 and 2 are on, dot 3 is next and the rest are off.
            var fill = i == lost ? _lost : i < on ? _on : i == next ? _next : _off;
            var pad = i == lost ? Theme.Styles.PipLost.Pad :
                      i < on    ? Theme.Styles.PipOn.Pad :
                      i == next ? Theme.Styles.PipNext.Pad : Theme.Styles.Pip.Pad;
            img.sprite = fill;
            // Each side grows by the style's pad, so a pad of 2 gives a 12-pixel image.
            img.rectTransform.sizeDelta = new Vector2(Size + pad * 2, Size + pad * 2);
            if (!cell.gameObject.activeSelf) cell.gameObject.SetActive(true);
        }

        for (var i = total; i < _pips.Count; i++)
        {
            var cell = (RectTransform)_pips[i].transform.parent;
            if (cell.gameObject.activeSelf) cell.gameObject.SetActive(false);
        }

        // Five dots give a width of 4 * 13 + 8 = 60, and zero dots give 0.
        Width = total > 0 ? (total - 1) * Step + Size : 0;
        Root.sizeDelta = new Vector2(Width, 12);
    }
}
