/*
 * Builds and updates a square UI node whose layers stack in creation order: a skinned base shape,
 * a placeholder icon, the real icon, then an optional radial cooldown overlay and an optional
 * radial progress ring. The constructor creates every layer once. Later calls only swap sprites,
 * toggle enabled flags or change fill amounts, and most writes happen only when the value actually
 * differs. SetShape keeps the base, overlay, ring and clip mask in the same outline. After Clip
 * has moved the icon under a mask, later reshapes reshape that mask too.
 */
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Theme;
using LanlaNia.Core;

namespace LanlaNia.Components
{
  // A node drawn as one shape carrying a skin, placeholder or icon art, an
  // optional cooldown overlay and an optional progress ring.
  public sealed class Circ
  {
    public readonly RectTransform Root;
    /// <summary>
    /// _overlay and _ring stay null unless the constructor is asked for them; SetShape and SetTurn
    /// skip them when absent.
    /// </summary>
    private readonly Image _base, _placeholder, _icon, _overlay, _ring;
    private readonly int _size;
    private readonly BoxStyle _style;
    private UnityEngine.Color _ringColor;
    private Image _clip;
    /// <summary>
    /// Side length of the clip mask, kept so SetShape can rebuild the mask sprite at the same size.
    /// </summary>
    private int _clipInner;

    // 0 = circle, 1 = rounded box, 2 = square
    private int _shape;

    public Circ(Transform parent, string name, int size, BoxStyle style,
      Sprite placeholder, UnityEngine.Color placeholderColor, float placeholderSize,
      float iconSize, bool overlay = false, UnityEngine.Color? ring = null)
    {
      Root = Ui.Node(parent, name);
      Root.sizeDelta = new UnityEngine.Vector2(size, size);
      _size = size;
      _style = style;
      _base = Ui.Skinned(Root, Skin.Circle(size, style), style.Pad, false);
      Ui.Register(_base, Root, style);
      _placeholder = Ui.Icon(Root, "ph", placeholder, placeholderColor, 0.5f, .5f, 0, 0,
        placeholderSize);
      _icon = Ui.Icon(Root, "icon", null, UnityEngine.Color.white, .5f, .5f, 0, 0, iconSize);
      _icon.preserveAspect = true;
      _icon.enabled = false;
      if (overlay)
      {
        // Drawn two pixels smaller than the node, filling clockwise from the top, and hidden until
        // SetOverlay gets a positive amount.
        _overlay = Ui.Icon(Root, "cd",
          Skin.Circle(size - 2, new BoxStyle(0, Palette.Black55)),
          UnityEngine.Color.white, .5f, .5f, 0, 0, size - 2);
        _overlay.type = Image.Type.Filled;
        _overlay.fillMethod = Image.FillMethod.Radial360;
        _overlay.fillOrigin = (int)Image.Origin360.Top;
        _overlay.fillClockwise = true;
        _overlay.enabled = false;
      }
      if (ring.HasValue)
      {
        _ringColor = ring.Value;
        _ring = Ui.Icon(Root, "ring",
          Skin.Circle(size, new BoxStyle(0, Palette.Clear, ring.Value, 2f)),
          UnityEngine.Color.white, .5f, .5f, 0, 0, size);
        _ring.type = Image.Type.Filled;
        _ring.fillMethod = Image.FillMethod.Radial360;
        _ring.fillOrigin = (int)Image.Origin360.Top;
        _ring.fillClockwise = true;
        _ring.enabled = false;
      }
    }

    /// <summary>
    /// Cut the icon art to an inner shape of the given size.
    /// </summary>
    public void Clip(int inner, float iconSize)
    {
      _clipInner = inner;
      // The mask takes the icon's sibling slot, so once the icon is reparented it keeps its draw
      // order between placeholder and overlay; with showMaskGraphic false only the clipped icon is
      // visible.
      Image mask = Ui.Icon(Root, "clip",
        Skin.Circle(inner, new BoxStyle(0, UnityEngine.Color.white)),
        UnityEngine.Color.white, .5f, .5f, 0, 0, inner);
      _clip = mask;
      mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
      mask.transform.SetSiblingIndex(_icon.transform.GetSiblingIndex());
      _icon.rectTransform.SetParent(mask.rectTransform, false);
      _icon.rectTransform.sizeDelta = new UnityEngine.Vector2(iconSize, iconSize);
      _icon.rectTransform.anchoredPosition = UnityEngine.Vector2.zero;
    }

    /// <summary>
    /// Reshape the whole node. 0 circle, 1 rounded box, 2 square.
    /// </summary>
    public void SetShape(int shape)
    {
      // _shape defaults to 0, so asking for a circle before any other shape changes nothing.
      if (shape == _shape) return;
      _shape = shape;
      // Corner radius per shape: for a 40-pixel node a circle gets 20, a rounded box 11.2 and a
      // square a fixed 3. The smaller overlay uses one less and the clip mask three less, never
      // below 1.
      float corner = shape == 0 ? _size * 0.5f : (shape == 1 ? _size * 0.28f : 3);
      _base.sprite = shape == 0 ? Skin.Circle(_size, _style)
        : Skin.Box(_size, _size, _style.Rounded(corner), _style.Pad);
      if (_overlay) _overlay.sprite = shape == 0 ? Skin.Circle(_size - 2,
        new BoxStyle(0, Palette.Black55)) : Skin.Box(_size - 2, _size - 2,
        new BoxStyle(Mathf.Max(1, corner - 1), Palette.Black55));
      if (_ring) _ring.sprite = shape == 0 ? Skin.Circle(_size, new BoxStyle(0, Palette.Clear, _ringColor, 2f))
        : Skin.Box(_size, _size, new BoxStyle(corner, Palette.Clear, _ringColor, 2f));
      if (_clip) _clip.sprite = shape == 0 ? Skin.Circle(_clipInner, new BoxStyle(0, UnityEngine.Color.white))
        : Skin.Box(_clipInner, _clipInner,
          new BoxStyle(Mathf.Max(1, corner - 3), UnityEngine.Color.white));
    }

    public void SetTurn(float angle)
    {
      // Rounds to the nearest quarter turn and wraps into 0..3, negatives included: -90 gives -1,
      // then (-1 + 4) % 4 = 3 (Right); 450 gives 5, so 1 (Left).
      int q = ((Mathf.RoundToInt(angle / 90f) % 4) + 4) % 4;
      // Each quarter turn moves the fill's starting edge along with it.
      int o = q == 1 ? (int)Image.Origin360.Left
        : (q == 2 ? (int)Image.Origin360.Bottom
        : (q == 3 ? (int)Image.Origin360.Right : (int)Image.Origin360.Top));
      if (_ring && _ring.fillOrigin != o) _ring.fillOrigin = o;
      if (_overlay && _overlay.fillOrigin != o) _overlay.fillOrigin = o;
    }

    /// <summary>
    /// Hides the ring at zero or below so no sliver is drawn; any positive amount becomes the fill.
    /// Needs a ring passed to the constructor.
    /// </summary>
    public void SetRing(float amount)
    {
      bool on = amount > 0;
      if (_ring.enabled != on) _ring.enabled = on;
      if (on) _ring.fillAmount = amount;
    }

    /// <summary>
    /// Show a real sprite in place of the placeholder, or pass null to fall
    /// back to it.
    /// </summary>
    public void SetIcon(Sprite sprite, UnityEngine.Color color)
    {
      bool has = sprite != null;
      // _hasIcon starts false, matching the initial state of a disabled icon and a visible
      // placeholder, so the two are toggled only on a real change.
      if (_hasIcon != has)
      {
        _hasIcon = has;
        _icon.enabled = has;
        _placeholder.enabled = !has;
      }
      if (!has) return;
      if (_icon.sprite != sprite) _icon.sprite = sprite;
      if (_icon.color != color) _icon.color = color;
    }

    /// <summary>
    /// Same pattern as SetRing, for the cooldown darkening; needs the constructor's overlay flag.
    /// </summary>
    public void SetOverlay(float amount)
    {
      bool on = amount > 0;
      if (_overlay.enabled != on) _overlay.enabled = on;
      if (on) _overlay.fillAmount = amount;
    }

    private bool _hasIcon;
  }
}
