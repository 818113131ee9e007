using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Components;
/// <summary>
///   Recipe requirement chip: item slot, name, need count and have readout, with a check and a
///   chest mark. The name's width grows until it fits; past the cap it ellipses.
/// </summary>
public sealed class ReqChip
{
    public const int Height = 50;
    public const int Compact = 36;
    public const int Tag = 24;

    public readonly int H;
    public readonly RectTransform Root;

    private readonly Image _bg, _icon;
    private readonly TextMeshProUGUI _name, _count, _have;
    private readonly Image _check;
    private readonly RectTransform _slot;
    private readonly Image _chest;

    private float _max, _fix, _lastTextX;
    private bool _short;
    private readonly Sprite _solid;
    private Sprite _dashed;

    private readonly bool _compact, _tagSize;
    private readonly float _slotSize, _iconSize, _textX, _stIconSize, _stTextX, _checkSize, _padR;

    private string _lastName;
    private bool _station, _tight;
    private int _lastChest = -1;
    private int _lastNeed = -1, _lastHave = -1;
    private string _haveFmt;

    public float Width { get; private set; }
    public float Natural { get; private set; }   // the width the name + have would settle at with no cap or ellipsis
    // True when the natural width overruns the cap and the have readout could be shortened to "/N".
    // Priced by Measure, not by string length.
    public bool WantsShort { get; private set; }
    public bool IsStation => _station;
    public Sprite Icon => _icon.sprite;

    /// <summary>True while the chip is in its tight layout, with the name hidden.</summary>
    public bool IsTight => _tight;

    public ReqChip(Transform parent, string name, bool compact = false, bool tag = false)
    {
        // A tag chip also takes the compact sizes; the later size ternaries test tag first so it
        // can go smaller still.
        _compact = compact || tag; _tagSize = tag;
        H = tag ? Tag : compact ? Compact : Height;
        _slotSize = (compact || tag) ? 26f : 36f;
        _iconSize = (compact || tag) ? 16f : 22f;
        _textX = (compact || tag) ? 39f : 52f;
        _stIconSize = tag ? 13f : compact ? 15f : 18f;
        _stTextX = tag ? 24f : compact ? 28f : 34f;
        _checkSize = tag ? 11f : compact ? 14f : 16f;
        _padR = tag ? 8f : compact ? 9f : 12f;

        Root = Ui.TL(parent, name, 0, 0, 120, H);
        _solid = Theme.Skin.Sliced((int)H, Theme.Styles.Req);
        _bg = Ui.Skinned(Root, _solid, Theme.Styles.Req.Pad);
        // A compact chip gets a transparent full-size hit area so the whole chip takes taps.
        if (compact) Ui.Img(Ui.Stretch(Root, "hit"), null, Palette.Clear).raycastTarget = true;
        _slot = Ui.Place(Ui.Node(Root, "slot"), 0f, .5f, compact ? 5 : 6, 0, _slotSize, _slotSize);
        Ui.Skinned(_slot, Theme.Skin.Box((int)_slotSize, (int)_slotSize, Theme.Styles.ReqSlot), Theme.Styles.ReqSlot.Pad, sliced: false);
        _icon = Ui.Icon(_slot, "icon", null, Color.white, .5f, .5f, 0, 0, _iconSize);
        _icon.preserveAspect = true;
        var nameStyle  = _compact ? Theme.TextStyles.ReqNameSmall  : Theme.TextStyles.ReqName;
        var countStyle = _compact ? Theme.TextStyles.ReqCountSmall : Theme.TextStyles.ReqCount;
        var haveStyle  = _compact ? Theme.TextStyles.ReqHaveSmall  : Theme.TextStyles.ReqHave;
        _name  = Ui.Label(Root, "name", nameStyle, 0, _textX, (H - nameStyle.Size * 1.3f) * .5f + nameStyle.Baseline(), 300, TextAlignmentOptions.TopLeft);
        _name.overflowMode = TextOverflowModes.Ellipsis;   // the hard stop; Limit grows the width first
        var rowY = (H - countStyle.Size * 1.3f) * .5f + countStyle.Baseline();
        _count = Ui.Label(Root, "count", countStyle, 0, 0, rowY, 80, TextAlignmentOptions.TopLeft);
        _have  = Ui.Label(Root, "have",  haveStyle,  0, 0, rowY, 160, TextAlignmentOptions.TopLeft);
        _check = Ui.Icon(Root, "check", Icons.Get("checksm"), Palette.Moss, 0f, .5f, 0, 0, _checkSize);
        _chest = Ui.Icon(Root, "chest", Icons.Get("chestsm"), Palette.Ash, 0f, .5f, 0, 0, _checkSize - 2);
        _chest.preserveAspect = true;
        _chest.enabled = false;
    }

    /// <summary>Widest the chip may grow before its name ellipses. <= 0 means uncapped.</summary>
    public void Limit(float max)
    {
        if (max == _max) return;
        _max = max;
        // Re-lays out at the last text offset, which differs between the station and normal looks.
        if (_lastName != null) Layout(_lastTextX);
    }

    /// <summary>An exact outer width the caller has settled on. It also caps the name before it
    /// ellipses. <= 0 lets the chip keep the width the name earned.</summary>
    public void Stretch(float w)
    {
        if (w == _fix) return;
        _fix = w;
        if (_lastName != null) Layout(_lastTextX);
    }

    /// <summary>Forces the short "/N" have readout while on.</summary>
    public void Short(bool on)
    {
        if (on == _short) return;
        _short = on;
        if (_lastName != null) Layout(_lastTextX);
    }

    /// <summary>Hides the name and packs the chip down to slot, count and have. Re-lays out in place.</summary>
    public void Tight(bool on)
    {
        if (_tight == on) return;
        _tight = on;
        // A station chip keeps its name, and the flag is still stored so the next Fill picks it
        // up.
        if (_station || _lastName == null) return;
        _name.gameObject.SetActive(!on);
        // A tight chip shows the bare "/N" have.
        if (_lastNeed >= 0 && _lastHave != int.MinValue) _have.text = HaveText();
        Layout(_textX);
    }

    /// <summary>
    /// Assumes _haveFmt is set; it is only reached once a Fill with a non-negative need has stored
    /// it.
    /// </summary>
    private string HaveText() => _tight ? "/" + _lastHave : string.Format(_haveFmt, _lastHave);

    public void Show(bool on) { if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on); }

    /// <summary>Clear the fill cache so the next dispatch re-fills this chip from scratch. A pooled
    /// chip carries its last row's text, and a row whose facts all match the cache would otherwise
    /// skip the fill and inherit stale text.</summary>
    public void Reset()
    {
        _lastName = null;
        _lastNeed = _lastHave = -1;
        _lastChest = -1;
    }

    /// <summary>A requirement that is paid in the station's own container. Same slot and name, but
    /// no count/have; the check shows whether it is covered.</summary>
    public void Station(Sprite icon, string text, bool ok, bool flash)
    {
        Show(true);
        SetMode(true);
        if (_icon.sprite != icon) _icon.sprite = icon;
        var changed = false;
        if (_lastName != text)
        {
            _lastName = text;
            _name.text = text;
            _name.gameObject.SetActive(true);
            _count.gameObject.SetActive(false);
            _have.gameObject.SetActive(false);
            _chest.enabled = false;
            _lastNeed = _lastHave = -1;
            // 0 rather than -1, because the station look has no chest mark; a later Fill then sees
            // a change only when it turns the mark on.
            _lastChest = 0;
            changed = true;
        }

        var c = ok ? Palette.Ash : flash ? Palette.Blood : Palette.Parchment;
        if (_name.color != c) _name.color = c;
        if (_check.enabled != ok) _check.enabled = ok;
        if (changed) Layout(_stTextX);
    }

    /// <summary>One requirement, shown by name, with the need count and the player's have readout
    /// formatted by <paramref name="haveFormat"/> ({0}). A negative need shows only the icon and
    /// name, with "none" when nothing is held.</summary>
    public void Fill(Sprite icon, string name, int need, int have, bool ok, bool flash, string haveFormat, int fromChests = 0)
    {
        Show(true);
        SetMode(false);
        _haveFmt = haveFormat;
        // The name is shown exactly when the chip is not tight; a prior Station call may have left
        // it otherwise.
        if (_name.gameObject.activeSelf == _tight) _name.gameObject.SetActive(!_tight);
        if (_icon.sprite != icon) _icon.sprite = icon;
        var dim = ok ? Color.white : Color.gray;
        if (need >= 0 && _icon.color != Color.white) _icon.color = Color.white;
        else if (need < 0 && _icon.color != dim) _icon.color = dim;

        var changed = false;
        // Compared by reference, so an equal name held in another string instance still
        // re-localises and re-lays out.
        if (!ReferenceEquals(_lastName, name)) { _lastName = name; _name.text = Loc.Item(name); changed = true; }
        // The chest mark needs a real count; a negative need never shows it.
        var chest = need >= 0 && fromChests > 0 ? 1 : 0;
        if (chest != _lastChest) { _lastChest = chest; _chest.enabled = chest == 1; changed = true; }
        if (need != _lastNeed || have != _lastHave)
        {
            _lastNeed = need; _lastHave = have;
            if (need >= 0) { _count.text = need.ToString(); _have.text = HaveText(); _count.gameObject.SetActive(true); _have.gameObject.SetActive(true); }
            else { _count.gameObject.SetActive(false); _have.text = have > 0 ? "" : Localization.instance.Localize("$menu_none"); _have.gameObject.SetActive(have == 0); }
            changed = true;
        }

        var countC = ok ? Palette.Gold : flash ? Palette.Blood : Palette.Parchment;
        if (need >= 0 && _count.color != countC) _count.color = countC;
        var haveC = need < 0 ? (ok ? Palette.Ash : (flash ? Palette.Blood : Palette.Parchment)) : Palette.Ash;
        if (_have.color != haveC) _have.color = haveC;
        var checkOn = ok && !_tight;
        if (_check.enabled != checkOn) _check.enabled = checkOn;
        if (changed) Layout(_textX);
    }

    /// <summary>A gain line: the item with a green "+amount" count, and no have readout or check.
    /// Shares the fill cache.</summary>
    public void Gain(Sprite icon, string name, int amount)
    {
        Show(true);
        SetMode(false);
        if (_name.gameObject.activeSelf == _tight) _name.gameObject.SetActive(!_tight);
        if (_icon.sprite != icon) _icon.sprite = icon;
        if (_icon.color != Color.white) _icon.color = Color.white;
        var changed = false;
        if (!ReferenceEquals(_lastName, name)) { _lastName = name; _name.text = Loc.Item(name); changed = true; }
        if (_lastChest != 0) { _lastChest = 0; _chest.enabled = false; changed = true; }
        // int.MinValue marks the cache as holding a gain line, so a later Fill with the same need
        // still counts as changed.
        if (amount != _lastNeed || _lastHave != int.MinValue)
        {
            _lastNeed = amount; _lastHave = int.MinValue;
            _count.text = "+" + amount;
            _count.gameObject.SetActive(true); _have.gameObject.SetActive(false);
            changed = true;
        }

        if (_count.color != Palette.Moss) _count.color = Palette.Moss;
        if (_check.enabled) _check.enabled = false;
        if (changed) Layout(_textX);
    }

    /// <summary>
    ///   Switches between the station look (dashed box, bare brass icon, smaller name) and the
    ///   normal slotted look.
    /// </summary>
    private void SetMode(bool station)
    {
        // A chip with no name yet always applies the look, so a fresh or Reset chip is never left
        // with stale sprites.
        if (_station == station && _lastName != null) return;
        _station = station;
        if (station)
        {
            if (_dashed == null) _dashed = Theme.Skin.Sliced((int)H, Theme.Styles.ReqDashed);
            _bg.sprite = _dashed;
            _slot.gameObject.SetActive(false);
            _icon.rectTransform.SetParent(Root, false);
            Ui.Place(_icon.rectTransform, 0f, .5f, _tagSize ? 7f : _compact ? 8f : 10f, 0, _stIconSize, _stIconSize);
            _icon.color = Palette.Brass;
            // The station name size is a fixed number per variant, not a text style; the normal
            // branch restores the style sizes.
            _name.fontSize = _tagSize ? 11.5f : _compact ? 12f : 13f;
        }
        else
        {
            _bg.sprite = _solid;
            _slot.gameObject.SetActive(true);
            _icon.rectTransform.SetParent(_slot, false);
            Ui.Place(_icon.rectTransform, .5f, .5f, 0, 0, _iconSize, _iconSize);
            _icon.color = Color.white;
            _name.fontSize = (_compact ? Theme.TextStyles.ReqNameSmall : Theme.TextStyles.ReqName).Size;
            _name.color = Theme.TextStyles.ReqName.Color;
        }
    }

    private void Layout(float textX)
    {
        _lastTextX = textX;
        _name.rectTransform.anchoredPosition = new Vector2(textX, _name.rectTransform.anchoredPosition.y);

        var name = _name.text;
        // Tight is ignored for station chips, which always show their name.
        var tight = _tight && !_station;

        // The full have text is restored before the width is measured; the squeeze below may
        // shorten it again.
        var plenty = !tight && !_station && _lastNeed >= 0 && _haveFmt != null;
        if (plenty) _have.text = HaveText();

        // A tight name counts as -10, which cancels the 10 px gap after it, so count starts right
        // at textX.
        var nameW = tight ? -10f : Ui.Measure(_name, name).x;
        // The right end holds the check plus padding; a tight chip has no check and gives back 4
        // px instead.
        var rest = 10f + (tight ? -4f : _checkSize) + _padR;
        if (_count.gameObject.activeSelf) rest += Ui.Measure(_count, _count.text).x + 4f;
        // With a chest mark the have gap narrows to 5 px, and the mark itself adds its icon width
        // plus 8 px.
        if (_have.gameObject.activeSelf) rest += Ui.Measure(_have, _have.text).x + (_chest.enabled ? 5f : 10f);
        if (_chest.enabled) rest += _checkSize - 2f + 8f;

        // Natural is what the name WANTS; nameW is what the chip will SHOW. The name ellipses only
        // past the cap, so a chip that naturally fits is never one pixel off either way
        Natural = Mathf.Ceil(textX + nameW + rest);
        // The width it may grow to before the name ellipses -- the fixed width, or the limit.
        var cap = _fix > 0f ? _fix : _max;
        // Judged against the measured natural width, not a character guess.
        WantsShort = cap > 0f && Natural > cap && plenty;

        // The squeeze: trade the full have text for the bare "/N" before giving up on width.
        if (plenty && (WantsShort || _short))
        {
            var inW = Ui.Measure(_have, _have.text).x;
            _have.text = "/" + _lastHave;
            // rest shrinks by what the short text saves; for example a 60 px readout becoming 20
            // px frees 40 px for the name.
            rest -= inW - Ui.Measure(_have, _have.text).x;
        }

        if (cap > 0f)
        {
            // Just wide enough for what fits; when the full string does not fit, let the ellipsis cut it.
            var fits = cap - textX - rest;
            if (fits >= nameW) { /* as wide as the name needs: full string, no ellipsis */ }
            else nameW = Mathf.Max(tight ? -10f : 24f, fits);
        }

        // Two spare pixels keep a name that exactly fits from being ellipsed by rounding.
        _name.rectTransform.sizeDelta = new Vector2(nameW + 2f, _name.rectTransform.sizeDelta.y);
        var f = textX + nameW + 10f;
        if (_count.gameObject.activeSelf)
        {
            _count.rectTransform.anchoredPosition = new Vector2(f, _count.rectTransform.anchoredPosition.y);
            f += Ui.Measure(_count, _count.text).x + 4f;
        }

        if (_have.gameObject.activeSelf)
        {
            _have.rectTransform.anchoredPosition = new Vector2(f, _have.rectTransform.anchoredPosition.y);
            f += Ui.Measure(_have, _have.text).x + (_chest.enabled ? 5f : 10f);
        }

        if (_chest.enabled) { _chest.rectTransform.anchoredPosition = new Vector2(Mathf.Round(f), 0); f += _checkSize - 2f + 8f; }
        // With a fixed width, the check is pushed to the right edge so checks line up across chips
        // of one width.
        if (_fix > 0f) f = Mathf.Max(f, _fix - _padR - (tight ? -4f : _checkSize));
        _check.rectTransform.anchoredPosition = new Vector2(Mathf.Round(f), 0);
        f += (tight ? -4f : _checkSize) + _padR;

        // The chip never shrinks below a fixed width but can exceed it when the minimum name and
        // the rest do not fit.
        Width = Mathf.Ceil(_fix > 0f ? Mathf.Max(f, _fix) : f);
        Root.sizeDelta = new Vector2(Width, H);
    }
}
