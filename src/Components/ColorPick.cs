/*
 * Builds a colour picker with nine preset swatches above hue, saturation and value strips. It
 * keeps the current colour both as HSV fields and as the last hex string. Preset clicks and strip
 * drags both go through Set, which repaints first and then calls the change callback. Sync takes a
 * value from outside and repaints without calling back. Paint tints the saturation and value
 * strips from the current hue, moves the three markers and lights the ring of any preset equal to
 * the current hex.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Components
{
  /// <summary>
  /// Full-colour picker - a row of presets followed by three strips (hue;
  /// saturation; value). Builds its own gradient textures and reports the
  /// result as a #RRGGBB string, or an empty string for no colour.
  /// </summary>
  public sealed class ColorPick
  {
    public const float Height = 104;
    // The first preset is "no colour"; the rest are fixed swatches.
    private static readonly string[] Presets = {
      "", "#E6C77C", "#E2675C", "#E07A4A", "#78C26B",
      "#4FB6C4", "#6F8FE0", "#A57BE0", "#EFE6D3",
    };
    private const float Sw = 28, Bar = 16;

    public readonly RectTransform Root;
    private readonly System.Action<string> _on;
    private readonly float _w;
    private readonly RectTransform _hueBar, _satBar, _valBar, _hueMark, _satMark, _valMark;
    private readonly Image[] _sw = new Image[Presets.Length];
    private readonly Image[] _ring = new Image[Presets.Length];
    private readonly Image _satOver, _valBase;
    private float _h = 0.08f, _s = 0.8f, _v = 0.95f;
    /// <summary>
    /// Starts as a value equal to no preset and to no empty string, so the first Sync always
    /// repaints.
    /// </summary>
    private string _hex = "\0";

    public ColorPick(Transform parent, string name, float w,
      System.Action<string> onChange)
    {
      _w = w;
      _on = onChange;
      Root = Ui.TL(parent, name, 0, 0, w, Height);

      // Preset swatches spread evenly across the row.
      float gap = (w - 9 * Sw) / 8;
      Sprite box = Skin.Box(28, 28, new BoxStyle(6, Color.white, Palette.BrassLine45, 1.5f));
      Sprite boxOff = Skin.Box(28, 28, new BoxStyle(6, Palette.Black42, Palette.BrassLine45, 1.5f));
      Sprite ringSprite = Skin.Box(28, 28, new BoxStyle(6, Palette.Clear, Palette.Gold, 2.5f));
      for (int i = 0; i < Presets.Length; i++)
      {
        int idx = i;
        // The nine cells sit (w - 252) / 8 apart. With w = 300 they are 34 apart, and the last one
        // ends exactly at 300.
        RectTransform cell = Ui.TL(Root, "s" + i, i * (Sw + gap), 0, Sw, Sw);
        _sw[i] = Ui.Img(cell, i == 0 ? boxOff : box,
          i == 0 ? Color.white : Parse(Presets[i]));
        _sw[i].raycastTarget = true;
        if (i == 0)
        {
          TMPro.TextMeshProUGUI cross = Ui.Label(cell, "x", TextStyles.SkillName,
            0.5f, 0, (Sw - TextStyles.SkillName.Size * 1.3f) * .5f +
            TextStyles.SkillName.Baseline(), Sw, TMPro.TextAlignmentOptions.Top);
          cross.text = "×";
          cross.color = Palette.Ash;
        }
        _ring[i] = Ui.Img(Ui.Stretch(cell, "ring", 0), ringSprite, Color.white);
        _ring[i].raycastTarget = false;
        _ring[i].enabled = false;
        // Preset 0 clears to no colour and leaves the HSV fields untouched, so the strips keep the
        // last picked colour. Other presets load their colour into HSV first, so the markers jump
        // to it.
        cell.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
        {
          if (!Plugin.Active) return;
          Click.Play();
          if (idx == 0) Set("");
          else { Color.RGBToHSV(Parse(Presets[idx]), out _h, out _s, out _v); Set(Presets[idx]); }
        };
      }

      // Three strips: hue, saturation, value.
      Sprite hue = Gradient(Rainbow);
      // Strips sit at 38, 62 and 86, each 16 high, so the last one ends at 102, inside the 104
      // Height.
      _hueBar = Ui.TL(Root, "hue", 0, 38, w, Bar);
      _satBar = Ui.TL(Root, "sat", 0, 62, w, Bar);
      _valBar = Ui.TL(Root, "val", 0, 86, w, Bar);
      Ui.Img(_hueBar, hue, Color.white).raycastTarget = true;
      // A grey ramp that Paint tints with the hue at the chosen saturation and full value, so it
      // runs from black on the left to that colour on the right.
      _valBase = Ui.Img(_valBar, Gradient(i => new Color(i, i, i)), Color.white);
      _valBase.raycastTarget = true;
      // Saturation: white -> hue, via a fading overlay tinted to the hue.
      Ui.Img(_satBar, null, Color.white).raycastTarget = true;
      // An alpha ramp that Paint tints to the full hue over a white base, so the strip runs from
      // white on the left to pure hue on the right.
      _satOver = Ui.Img(Ui.Stretch(_satBar, "o", 0),
        Gradient(i => new Color(1, 1, 1, i)), Color.white);
      _satOver.raycastTarget = false;

      _hueMark = Mark(_hueBar);
      _satMark = Mark(_satBar);
      _valMark = Mark(_valBar);
      Drag(_hueBar, f => { _h = f; Commit(); });
      Drag(_satBar, f => { _s = f; Commit(); });
      Drag(_valBar, f => { _v = f; Commit(); });
      Paint();
    }

    private static Color Parse(string hex)
    {
      return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
    }

    // The hue strip is drawn slightly below full saturation.
    private static Color Rainbow(float t)
    {
      return Color.HSVToRGB(t, 0.85f, 1f);
    }

    private static Sprite Gradient(System.Func<float, Color> f)
    {
      Texture2D tex = new Texture2D(96, 1, TextureFormat.RGBA32, false);
      // Dividing by 95 makes the first and last pixels exactly 0 and 1; clamping keeps bilinear
      // filtering from blending the two ends together.
      for (int i = 0; i < 96; i++) tex.SetPixel(i, 0, f(i / 95f));
      tex.filterMode = FilterMode.Bilinear;
      tex.wrapMode = TextureWrapMode.Clamp;
      tex.Apply(false);
      return Sprite.Create(tex, new Rect(0, 0, 96, 1), new Vector2(.5f, .5f), 100);
    }

    private RectTransform Mark(RectTransform bar)
    {
      // A 4-by-22 marker, taller than the 16-pixel strip, built from white, dark and white layers.
      RectTransform m = Ui.Place(Ui.Node(bar, "m"), 0, .5f, 0, 0, 4, 22);
      Ui.Img(m, null, Color.white).raycastTarget = false;
      Ui.Img(Ui.Stretch(m, "o", 0), null, new Color(0, 0, 0, 0.55f)).raycastTarget = false;
      Ui.Img(Ui.Stretch(m, "i", -1), null, Color.white).raycastTarget = false;
      return m;
    }

    private void Drag(RectTransform bar, System.Action<float> set)
    {
      DragSurface d = bar.gameObject.AddComponent<DragSurface>();
      System.Action<Vector2> at = p =>
      {
        // A null camera is the screen-space-overlay case. Local x divided by the width and clamped
        // gives 0..1, so dragging past either end pins the value there.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(bar, p, null, out Vector2 local))
          set(Mathf.Clamp01(local.x / _w));
      };
      d.OnDown = at;
      d.OnMove = at;
    }

    private void Commit()
    {
      // Always six hex digits taken from the HSV fields; for example h 0, s 1, v 1 gives #FF0000.
      string hex = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(_h, _s, _v));
      Set(hex);
    }

    private void Set(string hex)
    {
      // Stored before Paint so the preset ring check sees the new value before the callback runs.
      _hex = hex;
      Paint();
      _on(hex);
    }

    private void Paint()
    {
      Color hue = Color.HSVToRGB(_h, 1, 1);
      _satOver.color = hue;
      _valBase.color = Color.HSVToRGB(_h, _s, 1);
      Place(_hueMark, _h); Place(_satMark, _s); Place(_valMark, _v);
      // A dragged colour lights a preset ring only when its hex equals that preset exactly,
      // ignoring case.
      for (int i = 0; i < Presets.Length; i++)
        _ring[i].enabled = string.Equals(Presets[i], _hex, System.StringComparison.OrdinalIgnoreCase);
    }

    private void Place(RectTransform m, float f)
    {
      // Subtracting half of the 4-pixel marker width centres the marker on the value's x.
      m.anchoredPosition = new Vector2(f * _w - 2, 0);
    }

    public void Sync(string hex)
    {
      // Never calls the change callback. An empty or unparsable string is stored but keeps the
      // previous HSV, so the strips still show the last colour.
      if (hex == _hex) return;
      _hex = hex;
      if (hex.Length > 0 && ColorUtility.TryParseHtmlString(hex, out Color c))
        Color.RGBToHSV(c, out _h, out _s, out _v);
      Paint();
    }
  }
}
