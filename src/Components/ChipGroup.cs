using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Components
{
  /// <summary>
  /// One independent pill per label, wrapping onto further rows within
  /// maxWidth. Every option stays visible, and each disabled chip remains
  /// readable in place.
  /// </summary>
  public sealed class ChipGroup
  {
    private sealed class Chip
    {
      public RectTransform Root;
      public Image Bg;
      public TextMeshProUGUI Text;
      public CanvasGroup Group;
      public bool Hover;
      public bool On;
      public bool Enabled = true;
    }

    private static Sprite _on, _off, _hover;
    private readonly Chip[] _chips;
    public readonly RectTransform Root;
    /// <summary>
    /// Total height to reserve once Root exists. Unlike single-row callers,
    /// this can include one or more wrapped rows.
    /// </summary>
    public readonly float Height;

    public const float H = 30f;
    private const float Gap = 6f, PadX = 13f;

    /// <summary>
    /// Chip sprites are static, built by the first instance and shared by every later group.
    /// </summary>
    public ChipGroup(Transform parent, string name, string[] labels,
      float maxWidth, Action<int> onClick)
    {
      if (_on == null)
      {
        _on = Skin.Sliced((int)H, Styles.Chip);
        _off = Skin.Sliced((int)H, Styles.ChipOff);
        _hover = Skin.Sliced((int)H, Styles.ChipHover);
      }
      Root = Ui.TL(parent, name, 0, 0, maxWidth, H);
      _chips = new Chip[labels.Length];
      TextStyle text = TextStyles.ChipText;
      float x = 0, y = 0, rowH = H;
      for (int i = 0; i < labels.Length; i++)
      {
        int idx = i;
        Chip c = new Chip();
        c.Root = Ui.TL(Root, "c" + i, 0, 0, 60, H);
        c.Group = c.Root.gameObject.AddComponent<CanvasGroup>();
        c.Bg = Ui.Skinned(c.Root, _off, Styles.Chip.Pad);
        // Invisible but hit-testable - the Image gives the pill a raycast
        // target to hover/click.
        Ui.Img(c.Root, null, Palette.Clear).raycastTarget = true;
        c.Text = Ui.Label(c.Root, "t", text, 0, PadX,
          (H - text.Size * 1.3f) * .5f + text.Baseline(), 300, TextAlignmentOptions.TopLeft);
        c.Text.text = labels[i];
        // Natural pill width is the measured label plus padding on both sides, rounded up to whole
        // pixels.
        float w = Mathf.Ceil(Ui.Measure(c.Text, labels[i]).x) + PadX * 2;
        float pillH = H;
        // A label wider than the whole group is clamped to maxWidth and wrapped inside the pill,
        // which grows taller but never below H.
        if (w > maxWidth)
        {
          float wrapWidth = maxWidth - PadX * 2;
          w = maxWidth;
          c.Text.textWrappingMode = TextWrappingModes.Normal;
          c.Text.rectTransform.sizeDelta = new Vector2(
            wrapWidth, c.Text.rectTransform.sizeDelta.y);
          pillH = Mathf.Max(H, Mathf.Ceil(
            c.Text.GetPreferredValues(labels[i], wrapWidth, 0).y) +
            (H - text.Size * 1.3f));
        }
        // The x > 0 test keeps an oversized first pill from pushing an empty row ahead of it.
        if (x > 0 && x + w > maxWidth)
        {
          x = 0;
          // The next row starts below the tallest pill of the row just finished, not just below H.
          y += rowH + Gap;
          rowH = H;
        }
        c.Root.sizeDelta = new Vector2(w, pillH);
        c.Root.anchoredPosition = new Vector2(x, -y);
        x += w + Gap;
        rowH = Mathf.Max(rowH, pillH);
        UIInputHandler h = c.Root.gameObject.AddComponent<UIInputHandler>();
        // A disabled chip never takes the hover look, even if the pointer enters it.
        h.m_onPointerEnter = _ => { c.Hover = c.Enabled; Paint(c); };
        h.m_onPointerExit = _ => { c.Hover = false; Paint(c); };
        h.m_onLeftClick = _ =>
        {
          // A panel mid-close still owns this object's handler until its
          // animation ends - a tween must not fire the option callback.
          if (!Plugin.Active || !c.Enabled) return;
          Click.Play();
          onClick(idx);
        };
        _chips[i] = c;
        Paint(c);
      }
      // With two rows of plain pills, Height is 30 + 6 + 30 = 66.
      Height = y + rowH;
      Root.sizeDelta = new Vector2(maxWidth, Height);
    }

    private static void Paint(Chip c)
    {
      c.Bg.sprite = c.On ? (c.Hover ? _hover : _on) : (c.Hover ? _hover : _off);
      c.Text.color = c.On ? Palette.Parchment :
        (c.Hover ? Palette.Linen : Palette.Hex(0x8C8070));
      // Disabled chips stay visible but dimmed, and stop receiving pointer events.
      c.Group.alpha = c.Enabled ? 1f : 0.38f;
      c.Group.blocksRaycasts = c.Enabled;
    }

    public void Set(int i, bool on, bool enabled)
    {
      Chip c = _chips[i];
      // Skips the repaint when nothing changed, so callers can call this every frame.
      if (c.On == on && c.Enabled == enabled) return;
      c.On = on; c.Enabled = enabled;
      // Once raycasts are blocked no exit event arrives, so hover is cleared here or it would
      // stick when re-enabled.
      if (!enabled) c.Hover = false;
      Paint(c);
    }
  }
}
