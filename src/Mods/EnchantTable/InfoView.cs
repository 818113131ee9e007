/*
 * Two enchant-table views that copy state from Epic Loot's UI into this UI each time Tick is
 * called. InfoView copies a source label's text into a scroll box. It blanks placeholder texts and
 * removes the line that starts with the localized current-level word. StarsView draws up to ten
 * stars, a lock icon and a label. It uses the level from El.FeatureLevel when one is reported, and
 * otherwise counts the status component's active star objects and reads its labels. Both cache
 * what they last drew and skip layout when nothing has changed.
 */
using System;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods.EpicMerchant;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EnchantTable;

/// <summary>
/// Shows the rich text of one of Epic Loot's info labels in a scrolling body. The text is re-laid
/// out and scrolled back to the top whenever it changes.
/// </summary>
internal sealed class InfoView
{
    private readonly ScrollBox _scroll;
    private readonly TextMeshProUGUI _text;
    private readonly Lbl _src;
    private readonly float _w;
    /// <summary>
    /// The last text shown. It starts as null, so the first Tick always lays out, even for an empty
    /// text.
    /// </summary>
    private string _last;
    public readonly RectTransform Root;

    // The localized "current level" word and the language stamp it was looked up under; the line
    // starting with it is dropped from the text.
    private static string _levelWord, _levelStamp;

    /// <summary>
    /// The scroll box is 8 px narrower than the view, and the text is 14 px narrower. The text rect
    /// starts 20 px tall, and Tick later gives it the height its content needs.
    /// </summary>
    public InfoView(Transform parent, Lbl src, float x, float y, float w, float h)
    {
        _src = src; _w = w;
        Root = Ui.TL(parent, "info", x, y, w, h);
        _scroll = new ScrollBox(Root, "scroll", w - 8, h, 60f);
        _scroll.Place(0, 0, w - 8, h, 4);
        _text = Ui.Text(Ui.TL(_scroll.Content, "t", 0, 0, w - 14, 20), Kit.Body, TextAlignmentOptions.TopLeft);
        _text.richText = true;
        _text.textWrappingMode = TextWrappingModes.Normal;
        _text.overflowMode = TextOverflowModes.Overflow;
        _text.lineSpacing = 6f;
    }

    /// <summary>
    /// Removes everything from the level word through the end of its line, plus any run of CR/LF
    /// that follows. Text before the word on the same line is kept. For example, "Name\nLevel
    /// 3\n\nBonus" becomes "Name\nBonus". With no newline after the word, the text is cut at the
    /// word and trailing whitespace is trimmed.
    /// </summary>
    private static string DropLevel(string s)
    {
        // The cache is static, so every view shares one lookup, and it is redone only when
        // Loc.Stamp changes.
        if (_levelStamp != Loc.Stamp)
        {
            _levelStamp = Loc.Stamp;
            _levelWord = Localization.instance.Localize("$mod_epicloot_currentlevel");
        }
        int at = s.IndexOf(_levelWord, StringComparison.Ordinal);
        if (at < 0) return s;
        int end = s.IndexOf('\n', at);
        if (end < 0) return s.Substring(0, at).TrimEnd();
        while (end < s.Length && (s[end] == '\n' || s[end] == '\r')) end++;
        return s.Substring(0, at) + s.Substring(end);
    }

    /// <summary>
    /// Must run every frame: the scroll box ticks here even when the text is unchanged, while
    /// re-layout happens only on a change.
    /// </summary>
    public void Tick(Component owner)
    {
        // When the source label is destroyed, nothing is updated, not even the scroll box.
        if (!_src) return;
        // Placeholders are compared after Kit.Plain, so any markup is removed before the match.
        string t = Kit.Plain(_src.Text);
        // The placeholder texts the labels hold before anything is selected.
        if (t == "Available Augments Text" || t == "Enchant Info text" || t == "Upgrade Info text") t = "";
        if (t.Length > 0) t = DropLevel(t);
        if (t != _last)
        {
            _last = t;
            _text.text = t;
            // Size the body to the height the text needs at the current width.
            float ph = _text.GetPreferredValues(t, _w - 14, 0).y;
            _text.rectTransform.sizeDelta = new Vector2(_w - 14, ph);
            // The content is 8 px taller than the text; a 300 px text gives 308 px of content.
            _scroll.SetContentHeight(ph + 8);
            // New content starts at the top.
            _scroll.ScrollTop();
        }
        _scroll.Tick(owner);
    }
}

/// <summary>
/// The table's star row. The level is read through El.FeatureLevel and drawn against
/// El.FeatureMax; when no level is available, the row falls back to the vanilla status view's own
/// 'Stars', 'ManyStarsLabel', 'UnlockedLabel' and 'LockedContainer'.
/// </summary>
internal sealed class StarsView
{
    private readonly Image[] _stars = new Image[10];
    private readonly Component _status;
    private readonly Image _lock;
    private readonly TextMeshProUGUI _label;
    private readonly bool _right;
    private readonly float _w;
    /// <summary>
    /// -2 in _last means nothing has been drawn yet, and it forces a level poll. In level mode
    /// _last holds level*100+max; in fallback mode it holds the active star count. -99 in
    /// _realLevel means no level is reported.
    /// </summary>
    private int _last = -2, _realLevel = -99;
    private Image[] _src;
    private Lbl _srcMany, _srcUnlocked, _srcLockedText;
    private GameObject _locked, _unlockedObj;
    private Transform _unlockedCont;
    private string _lastText;
    private bool _lastLocked;
    private int _tick;
    public readonly RectTransform Root;

    /// <summary>
    /// Right-aligned rows are 22 px tall, with stars packed against the right edge. Other rows are
    /// 48 px, with stars placed below the label when a level is drawn. Icons are 16 px at an 18 px
    /// pitch.
    /// </summary>
    public StarsView(Transform parent, Component status, float x, float y, float w, bool rightAlign)
    {
        _status = status; _right = rightAlign; _w = w;
        Root = Ui.TL(parent, "stars", x, y, w, rightAlign ? 22 : 48);
        for (int i = 0; i < _stars.Length; i++)
        {
            RectTransform r = Ui.TL(Root, "s" + i, rightAlign ? w - (_stars.Length - i) * 18 : i * 18, 3, 16, 16);
            _stars[i] = Ui.Img(r, Icons.Get("star"), Palette.Gold);
            _stars[i].preserveAspect = true;
            _stars[i].raycastTarget = false;
            _stars[i].enabled = false;
        }
        _label = Kit.Label(Root, "m", TextStyle.SemiBold(13f, Palette.Gold), 0, 0, 190, 22,
            rightAlign ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
        _label.overflowMode = TextOverflowModes.Overflow;
        _lock = Ui.Img(Ui.TL(Root, "lock", rightAlign ? w - 18 : 0, 3, 16, 16), Icons.Get("lock"), Palette.Hex(0xD06A5A));
        _lock.preserveAspect = true;
        _lock.raycastTarget = false;
        _lock.enabled = false;
        // Source parts are read by reflection. When status is null they stay null, and Tick
        // returns at once.
        if (status)
        {
            _src = El.Get<Image[]>(status, "Stars");
            _srcMany = Lbl.Field(status, "ManyStarsLabel");
            _unlockedObj = El.Get<GameObject>(status, "UnlockedLabel");
            _srcUnlocked = Lbl.On(_unlockedObj);
            _locked = El.Get<GameObject>(status, "LockedContainer");
            _unlockedCont = El.Get<Transform>(status, "UnlockedContainer");
            _srcLockedText = _locked ? Lbl.In(_locked.transform) : null;
        }
    }

    /// <summary>
    /// Level -1 means locked and -2 means no level, which gives no stars and no text. Otherwise
    /// level stars are lit, clamped to 0..max, where max is El.FeatureMax clamped to 0..10.
    /// </summary>
    private void Real(int level)
    {
        bool locked = level == -1;
        bool has = level != -2;
        int max = Mathf.Clamp(has ? El.FeatureMax(_status) : 0, 0, _stars.Length);
        int drawn = Mathf.Clamp(level, 0, max);
        string text = !has ? "" : locked ? Loc.TableLocked
            : _srcUnlocked && _srcUnlocked.Text.Length > 0 ? Kit.Plain(_srcUnlocked.Text) : Loc.TableUnlocked;
        // Change key: level 3 of max 5 gives 305, and locked with max 5 gives -95.
        int key = level * 100 + max;
        if (key == _last && text == _lastText) return;
        _last = key; _lastText = text; _lastLocked = locked;
        // Stars are laid out at a fixed 18px pitch from the first one.
        float span = max > 0 ? max * 18 - 2 : 0;
        for (int i = 0; i < _stars.Length; i++)
        {
            bool on = i < max;
            _stars[i].enabled = on;
            if (on)
            {
                // Unearned stars are drawn ash-coloured at 0.32 alpha.
                _stars[i].color = i < drawn ? Palette.Gold : new Color(Palette.Ash.r, Palette.Ash.g, Palette.Ash.b, 0.32f);
                // Right-aligned stars end at the right edge. Left-aligned stars are centred: with
                // _w 200 and span 88, the first star sits at 56.
                float px = _right ? _w - span + i * 18f : (_w - span) * 0.5f + i * 18f;
                _stars[i].rectTransform.anchoredPosition = new Vector2(px, _right ? -3 : -28);
            }
        }
        _label.text = text;
        // Red when locked, gold for level above 0, and blue for level 0 or no level.
        _label.color = locked ? Palette.Hex(0xD06A5A) : level > 0 ? Palette.Gold : Palette.Hex(0x4FA8DC);
        _lock.enabled = locked;
        float tw = text.Length > 0 ? Mathf.Ceil(Ui.Measure(_label, text).x) : 0;
        float off = locked ? 22 : 0;
        RectTransform rl = _label.rectTransform;
        // Right-aligned: the label ends 10 px left of the stars (only when there are stars), and
        // the lock sits 22 px further left. Left-aligned: lock and label are centred as one group.
        // With _w 200, tw 60 and locked, the lock goes at 59 and the label at 77.
        if (_right)
        {
            float rc = _w - span - (span > 0 ? 10 : 0);
            rl.sizeDelta = new Vector2(tw + 8, 22);
            rl.anchoredPosition = new Vector2(rc - tw - 8, rl.anchoredPosition.y);
            _lock.rectTransform.anchoredPosition = new Vector2(rc - tw - 8 - off, _lock.rectTransform.anchoredPosition.y);
        }
        else
        {
            float total = tw + off, sx = (_w - total) * 0.5f;
            rl.sizeDelta = new Vector2(tw + 8, 22);
            rl.anchoredPosition = new Vector2(sx + off - 4f, rl.anchoredPosition.y);
            _lock.rectTransform.anchoredPosition = new Vector2(sx, _lock.rectTransform.anchoredPosition.y);
        }
    }

    /// <summary>
    /// Any level other than -99, including -2, goes through Real. Only -99 mirrors the vanilla
    /// status objects.
    /// </summary>
    public void Tick()
    {
        if (!_status) return;
        int n = 0;
        // The level is polled every fifth tick.
        int real = _tick++ % 5 == 0 || _last == -2 ? El.FeatureLevel(_status) : _realLevel;
        _realLevel = real;
        if (real != -99) { Real(real); return; }
        if (_src != null) for (int i = 0; i < _src.Length; i++)
                if (_src[i] && _src[i].gameObject.activeSelf) n++;
        // The many-stars label, when active, replaces the row of star objects.
        string many = _srcMany && _srcMany.gameObject.activeSelf ? Kit.Plain(_srcMany.Text) : "";
        // Locked while the locked container shows, or while the unlocked container is hidden.
        bool hidden = _locked && (_locked.activeSelf || _unlockedCont && !_unlockedCont.gameObject.activeSelf);
        // Text order: the locked text, then the many-stars text, then the unlocked label, which is
        // used only when no source stars are active.
        string text = hidden ? _srcLockedText ? Kit.Plain(_srcLockedText.Text) : ""
            : many.Length > 0 ? many
            : n == 0 && _unlockedObj && _unlockedObj.activeSelf && _srcUnlocked ? Kit.Plain(_srcUnlocked.Text) : "";
        if (n == _last && text == _lastText && hidden == _lastLocked) return;
        _last = n; _lastText = text; _lastLocked = hidden;
        // The many-stars case draws a single star next to its label.
        int drawn = hidden ? 0 : many.Length > 0 ? 1 : n;
        for (int i = 0; i < _stars.Length; i++)
            _stars[i].enabled = _right ? i >= _stars.Length - Mathf.Min(drawn, _stars.Length) : i < Mathf.Min(drawn, _stars.Length);
        _label.text = text;
        _label.color = hidden ? Palette.Hex(0xD06A5A) : n > 0 || many.Length > 0 ? Palette.Gold : Palette.Hex(0x4FA8DC);
        _lock.enabled = hidden;
        // The label starts past the lock (22 px) or the stars (18 px each), plus 6. For example, 3
        // stars give 60, and a right-aligned label is placed at _w-60-190, matching its 190 px
        // width.
        float offset = (hidden ? 22 : drawn * 18) + 6;
        _label.rectTransform.anchoredPosition = new Vector2(_right ? _w - offset - 190 : offset, _label.rectTransform.anchoredPosition.y);
    }
}
