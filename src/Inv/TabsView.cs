/*
 * Replaces the inventory screen's vanilla info panel with a scaled row of character tabs. There
 * are seven built-in tabs: texts, skills, achievements, trophies, a PvP toggle, unlocks, and a
 * VneiView tab shown only when Mods.Vnei.Native is set. Tabs registered through CharacterTabs
 * follow them. Apply fades the vanilla panel out or back in. Tick, called with the screen's state
 * and width, shows or hides this panel, syncs extension tabs, rebuilds the visible order,
 * refreshes labels and the player-name title, lays the row out, and keeps badges and PvP state
 * current. Clicks go through OnTab, and Paint derives each tab's look from hover and active state.
 */
using System;
using System.Collections.Generic;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv;

public sealed class TabsView {
  /// <summary>
  /// Icons for the built-in tabs by index; index i here is the same i that OnTab switches on.
  /// </summary>
  private static readonly string[] IconNames = { "raven", "valknut", "shield", "trophy", "swords", "star", "search" };

  private const float Top    = 32f;
  private const float Right  = 32f;
  private const float PadX   = 22f;
  private const float PadTop = 16f;
  private const float PadBottom = 18f;
  private const float TabW   = 108f;
  private const float TabH   = 74f;
  private const float IconOnlyW = 70f;
  private const float H      = 148f;
  private const int   N      = 7;

  /// <summary>
  /// Distance from the top to just below the scaled panel plus PadTop, e.g. at Ratio 1 that is 32 +
  /// 148 + 16 = 196.
  /// </summary>
  public static float Below => Top + H * Ratio + PadTop;
  /// <summary>
  /// Tab scale relative to the inventory's effective scale; the divisor is clamped to 0.01 so a
  /// zero scale or Fit cannot divide by zero. Tabs at 1 and inventory at 0.8 with Fit 1 give 1.25.
  /// </summary>
  private static float Ratio => Prefs.Tabs.Scale / Mathf.Max(0.01f, Prefs.Inventory.Scale * InventoryView.Fit);

  private readonly InventoryGui         _gui;
  private readonly RectTransform _panel;
  /// <summary>
  /// These per-tab lists share one index: 0..6 for built-ins, N + i for extension i; the lists grow
  /// past the initial capacity when needed.
  /// </summary>
  private readonly List<RectTransform> _tabs  = new(7 + 4);
  private readonly List<Image>  _tabBg   = new(7 + 4);
  private readonly List<Image>  _tabIcons = new(7 + 4);
  private readonly List<TextMeshProUGUI> _tabTexts = new(7 + 4);
  private readonly List<CanvasGroup> _tabGroups = new(7 + 4);
  private readonly List<bool>   _hover   = new(7 + 4);
  /// <summary>
  /// Tab indexes currently visible, left to right; Layout positions only these.
  /// </summary>
  private readonly List<int>    _order   = new(7 + 4);

  public RectTransform Panel => _panel;

  // Other mods' tabs, after the built-in seven.
  private readonly List<TalmeVik.API.CharacterTab> _ext = new(4);
  /// <summary>
  /// Last polled Shown and On per extension slot, compared on each poll so work happens only on
  /// change.
  /// </summary>
  private readonly List<bool> _extShown = new(4), _extOn = new(4);
  private readonly List<RectTransform> _extBadge = new(4);
  private readonly List<TextMeshProUGUI> _extBadgeText = new(4);
  /// <summary>
  /// Last badge count per slot, reset to -1 when the set changes so the next poll rewrites the
  /// badge.
  /// </summary>
  private readonly List<int> _extCount = new(4);
  // Throttled to about four times a second rather than every frame, so an
  // extension's own getter is evaluated four times a second.
  private float _extAt;
  /// <summary>
  /// Starts at -1 so that a nonnegative CharacterTabs.Version triggers the first build.
  /// </summary>
  private int _extVer = -1;
  /// <summary>
  /// Read once; without the tabs API SyncExt always returns false and only built-ins appear.
  /// </summary>
  private static readonly bool TabsApi = TalmeVik.API.Api.Has("tabs");

  /// <summary>
  /// Number of visible tabs; starts at six to match the constructor's order of built-ins 0..5.
  /// </summary>
  private int _n = N - 1;
  private bool _vnei;

  private RectTransform _badge;
  private TextMeshProUGUI _badgeText;
  private int _unseenVer = -1, _unseen = -1;

  private Sprite _tab, _tabHover, _tabOn;
  private CanvasGroup _vanilla;
  private bool _applied, _shown;
  private float _w;

  private string _lang, _name;
  private bool   _pvp;
  /// <summary>
  /// _ratio starts at -1 so the first Tick sets the scale; _pvpCan starts true to match the PvP
  /// tab's default full alpha.
  /// </summary>
  private float  _ratio = -1f;
  private bool   _pvpCan = true;

  private readonly Tb _gear;
  private readonly Image   _gearDot;
  private int _gearVer = -1;
  private readonly Tip _gearTip = new(), _extTip = new();

  /// <summary>
  /// Title text the rules were last aligned to; stays stale until AlignRules reports success, so
  /// alignment is retried each open frame.
  /// </summary>
  private string _aligned;
  private readonly RectTransform _ornament;
  private readonly Image _ruleL, _ruleR;
  private readonly RectTransform _diaL, _diaR;
  private readonly TextMeshProUGUI _title;

  public TabsView(InventoryGui gui, RectTransform root) {
    _gui = gui;

    // Anchored at the top right with a provisional width of 640; Layout sets the real width.
    _panel = Ui.TR(root, "tabs", Right, Top, 640f, H);
    Ui.Panel(_panel, Skin.Sliced(64, Styles.Panel), Styles.Panel);
    Ui.Img(Ui.Stretch(_panel, "inner", -5f), Skin.Sliced(48, Styles.PanelInner), Color.white).type =
      Image.Type.Sliced;

    _ornament = Ui.TL(_panel, "orn", PadX, PadTop, 100f, 28f);
    _ruleL  = Ui.Img(Ui.TL(_ornament, "rl", 0f, 13.5f, 10f, 1f),
                     Skin.HGradient(64, Palette.Clear, Palette.Brass55), Color.white);
    _ruleR  = Ui.Img(Ui.TR(_ornament, "rr", 0f, 13.5f, 10f, 1f),
                     Skin.HGradient(64, Palette.Brass55, Palette.Clear), Color.white);
    _diaL   = Diamond(_ornament, "dl");
    _diaR   = Diamond(_ornament, "dr");
    var ts  = TextStyles.CraftTitle;
    // The offset centres one line at 1.1 line height in the 28-unit ornament strip, then adds the
    // style's baseline.
    _title  = Ui.Label(_ornament, "t", ts, 0.5f, 0f, (28f - ts.Size * 1.1f) * 0.5f + ts.Baseline(1.1f), 300f);
    _title.overflowMode = TextOverflowModes.Ellipsis;

    _tab      = Skin.Sliced(74, Styles.TabBox);
    _tabHover = Skin.Sliced(74, Styles.TabBoxHover);
    _tabOn    = Skin.Sliced(74, Styles.TabBoxOn);

    // Built-ins are made first so they take indexes 0..6, which OnTab and Tick rely on; extension
    // tabs are appended after.
    for (var i = 0; i < N; i++) MakeTab(Icons.Get(IconNames[i]));

    // The unlocks count badge sits on the top-right corner of tab 5, the tab that opens Unlocks.
    _badge = Ui.TR(_tabs[5], "badge", 6f, 6f, 24f, PadBottom);
    Ui.Skinned(_badge, Skin.Sliced(18, Styles.BadgeAmber), Styles.BadgeAmber.Pad);
    var bt  = TextStyle.Bold(11f, Palette.Hex(0x241B12));
    _badgeText = Ui.Label(_badge, "t", bt, 0.5f, 0f, (PadBottom - bt.Size * 1.3f) * 0.5f + bt.Baseline(1.3f), 40f);
    _badge.gameObject.SetActive(false);

    // Settings: a tab with no scene of its own, pinned to the panel's corner
    // rather than put in the row where "unlocks" is, because it is not a
    // destination, it is a door.
    _gear = new Tb(_panel, "gear", "gear", () => InventoryGuiPatches.Settings?.Open(), GearTip);
    _gear.SetLabel(null);
    _gearDot = Ui.Img(Ui.Place(Ui.Node(_gear.Root, "new"), 1f, 1f, -4f, -4f, 8f, 8f),
                      Skin.Circle(16, new BoxStyle(8f, Palette.Hex(0xE0B53F), Palette.Clear, 0f)), Color.white);
    _gearDot.raycastTarget = false;
    _gearDot.gameObject.SetActive(false);
    // Pivot and anchors move to the panel's top-right, so the offset (-18, -12) is measured inward
    // from that corner.
    _gear.Root.pivot = _gear.Root.anchorMin = _gear.Root.anchorMax = new Vector2(1f, 1f);
    _gear.Root.anchoredPosition = new Vector2(-18f, -12f);

    // Tab 6 starts hidden; Tick shows it only while Mods.Vnei.Native is set.
    _tabs[6].gameObject.SetActive(false);

    _order.Clear();
    for (var i = 0; i < N - 1; i++) _order.Add(i);
    // The panel stays hidden until Tick calls Show(true).
    _panel.gameObject.SetActive(false);
  }

  private Tip GearTip() => Tips.Text(_gearTip, Loc.SettingsTip, null);

  private void MakeTab(Sprite icon) {
    // The index is the pool size before this tab is added; the handlers capture it, and _hover
    // gets its entry at the end of this method.
    var idx = _tabs.Count;
    var ts  = TextStyles.TabLabel;
    var rt  = Ui.TL(_panel, "tab" + idx, PadX, 56f, TabW, TabH);
    _tabGroups.Add(rt.gameObject.AddComponent<CanvasGroup>());
    _tabBg.Add(Ui.Skinned(rt, _tab, Styles.TabBox.Pad));
    // A clear image makes the whole tab rectangle a raycast target, so hover and clicks register
    // anywhere on it.
    Ui.Img(rt, null, Palette.Clear).raycastTarget = true;

    var h = rt.gameObject.AddComponent<UIInputHandler>();
    h.m_onPointerEnter = _ => { _hover[idx] = true;  Paint(idx); };
    h.m_onPointerExit  = _ => { _hover[idx] = false; Paint(idx); };
    h.m_onLeftClick    = _ => OnTab(idx);

    var img     = Ui.Icon(rt, "i", icon, Palette.Brass, 0.5f, 1f, 0f, -13f, 26f);
    img.preserveAspect = true;
    var txt     = Ui.Label(rt, "t", ts, 0.5f, 0f, 45f + ts.Baseline(1.3f), TabW);
    txt.textWrappingMode = TextWrappingModes.NoWrap;
    txt.enableAutoSizing = true;
    txt.fontSizeMax = ts.Size;
    // Labels may shrink to three quarters of the style size, floored, e.g. 16 gives 12.
    txt.fontSizeMin = Mathf.Floor(ts.Size * 0.75f);
    // Only extension tabs bind a tooltip, and ExtTipFor returns null when the extension has no tip
    // text.
    if (ExtTip(idx)) Tooltip.Bind(h, rt, () => ExtTipFor(idx));
    _tabIcons.Add(img);
    _tabTexts.Add(txt);
    _tabs.Add(rt);
    _hover.Add(false);
  }

  // The built-ins get no card here; an extension's shows its description.
  private bool   ExtTip(int idx) => idx >= N;
  private Tip ExtTipFor(int idx) {
    // Maps the pool index back to an extension; a slot beyond the current set yields no tip.
    var i = idx - N;
    if (i < 0 || i >= _ext.Count) return null;
    var d = _ext[i].TipText;
    return string.IsNullOrEmpty(d) ? null : Tips.Text(_extTip, _tabTexts[idx].text, d);
  }

  // The menu's own badge, rebuilt for a tab of someone else's.
  private RectTransform Badge(RectTransform host, out TextMeshProUGUI text) {
    // Built with the same size, skin and text placement as the unlocks badge, and kept hidden
    // until SetBadge sees a positive count.
    var rt = Ui.TR(host, "badge", 6f, 6f, 24f, PadBottom);
    Ui.Skinned(rt, Skin.Sliced(18, Styles.BadgeAmber), Styles.BadgeAmber.Pad);
    var s = TextStyle.Bold(11f, Palette.Hex(0x241B12));
    text  = Ui.Label(rt, "t", s, 0.5f, 0f, (PadBottom - s.Size * 1.3f) * 0.5f + s.Baseline(1.3f), 40f);
    rt.gameObject.SetActive(false);
    return rt;
  }
  private static void SetBadge(RectTransform b, TextMeshProUGUI t, int n) {
    // Zero or negative counts hide the badge; counts over 99 read 99+. Width is text width plus
    // 12, at least 24, so text 20 wide gives 32.
    b.gameObject.SetActive(n > 0);
    if (n <= 0) return;
    t.text = n > 99 ? "99+" : n.ToString();
    var w  = Mathf.Max(24f, Ui.Measure(t, t.text).x + 12f);
    b.sizeDelta = new Vector2(w, PadBottom);
    t.rectTransform.sizeDelta = new Vector2(w, t.rectTransform.sizeDelta.y);
  }

  // True when the pool should be laid out again. Tabs come and go at runtime,
  // and the set is read four times a second rather than on every frame.
  private bool SyncExt() {
    if (!TabsApi) return false;
    return SyncApi();
  }

  private bool SyncApi() {
    var re   = false;
    // Pool tabs are created but never destroyed; when the set shrinks, surplus slots are hidden
    // and reused if the set grows again.
    var list = CharacterTabs.All;
    if (_extVer != CharacterTabs.Version) {
      _extVer = CharacterTabs.Version;
      _ext.Clear();
      for (var i = 0; i < list.Count; i++) _ext.Add(list[i]);
      // One new tab per missing extension, each with its own badge and state slots, so every
      // extension list stays aligned with tab index minus N.
      while (_tabs.Count < N + _ext.Count) {
        MakeTab(null);
        _extBadge.Add(Badge(_tabs[_tabs.Count - 1], out var t));
        _extBadgeText.Add(t);
        _extShown.Add(false); _extOn.Add(false); _extCount.Add(0);
      }
      for (var i = 0; i < _tabs.Count - N; i++) {
        if (i < _ext.Count) {
          var t = _ext[i];
          // An extension's sprite wins; otherwise a named Phosphor icon, falling back to
          // puzzle-piece when no name is given.
          _tabIcons[N + i].sprite = t.Icon ? t.Icon : Phosphor.Get(
            string.IsNullOrEmpty(t.IconName) ? "puzzle-piece" : t.IconName);
          _tabTexts[N + i].text = t.Text;
        }
        // Every slot is reset hidden with count -1; the poll below then re-reads Shown, and a slot
        // reporting Shown is shown again by Tick's order rebuild.
        _extShown[i] = false; _extCount[i] = -1;
        _tabs[N + i].gameObject.SetActive(false);
      }
      // Zeroing the timer lets the poll below run in this same call instead of up to 0.25 s later.
      _extAt = 0f;
      re = true;
    }
    // Polls at most every 0.25 s of unscaled time, so polling continues while game time is scaled.
    if (Time.unscaledTime < _extAt) return re;
    _extAt = Time.unscaledTime + 0.25f;
    for (var i = 0; i < _ext.Count; i++) {
      var t = _ext[i];
      var s = t.Shown;
      // Only a visibility change needs a new order and layout; On and Count changes are applied in
      // place.
      if (s != _extShown[i]) { _extShown[i] = s; re = true; }
      // Hidden extensions skip On and Count, so those getters run only for shown tabs.
      if (!s) continue;
      var on = t.On;
      if (on != _extOn[i]) {
        _extOn[i] = on;
        Paint(N + i);
      }
      var n = t.Count;
      if (n != _extCount[i]) {
        _extCount[i] = n;
        SetBadge(_extBadge[i], _extBadgeText[i], n);
      }
    }
    return re;
  }

  private static RectTransform Diamond(Transform parent, string name) {
    // A 6 by 6 square turned 45 degrees draws as a diamond.
    var n = Ui.Place(Ui.Node(parent, name), 0f, 0.5f, 0f, 0f, 6f, 6f);
    n.localRotation = Quaternion.Euler(0f, 0f, 45f);
    Ui.Img(n, null, Palette.Brass);
    return n;
  }

  public void Apply(bool on) {
    if (_applied == on) return;
    _applied = on;
    // Reuses the vanilla info panel's CanvasGroup or adds one, then makes it invisible and
    // non-interactive while it stays active.
    if (!_vanilla) _vanilla = _gui.m_info.GetComponent<CanvasGroup>() ?? _gui.m_info.gameObject.AddComponent<CanvasGroup>();
    _vanilla.alpha          = on ? 0f : 1f;
    _vanilla.blocksRaycasts = !on;
    _vanilla.interactable   = !on;
    // Turning off also hides this panel; turning on leaves showing it to Tick.
    if (!on) Show(false);
  }

  private void Show(bool on) {
    if (_shown == on) return;
    _shown = on;
    _panel.gameObject.SetActive(on);
  }

  private void OnTab(int i) {
    if (!Plugin.Active) return;
    switch (i) {
      case 0: _gui.OnOpenTexts(); break;
      case 1: _gui.OnOpenSkills(); break;
      case 2: Click.Play(); _gui.OnOpenAchievements(); break;
      case 3: _gui.OnOpenTrophies(); break;
      case 5: InventoryGuiPatches.Unlocks?.Open(); break;
      case 6: Click.Play(); VneiView.Show(null); break;
      case 4:
        // Flips the game's PvP toggle directly without firing its change listeners, and does
        // nothing while the toggle is not interactable; the tab's highlight follows on the next
        // Tick through Paint(4).
        if (!_gui.m_pvp.interactable) return;
        Click.Play();
        _gui.m_pvp.SetIsOnWithoutNotify(!_gui.m_pvp.isOn);
        break;
      default:
        // Indexes N and above are extension tabs; a slot beyond the current set is ignored.
        if (i < N || i - N >= _ext.Count) break;
        Click.Play();
        _ext[i - N].Click();
        // Forces a poll on the next Tick so the extension's new state shows at once.
        _extAt = 0f;
        break;
    }
  }

  private void Paint(int i) {
    // The active state beats hover; hot means PvP is on for tab 4, or On is set for an extension
    // tab. The bounds check keeps built-ins and stale slots out.
    var  hot = (i == 4 && _pvp) || (i >= N && i - N < _extOn.Count && _extOn[i - N]);
    _tabBg[i].sprite   = hot ? _tabOn : _hover[i] ? _tabHover : _tab;
    _tabTexts[i].color = hot || _hover[i] ? Palette.Parchment : TextStyles.TabLabel.Color;
  }

  private void Layout(float w) {
    _w = w;
    _panel.sizeDelta = new Vector2(w, H);

    // Inner width, e.g. 640 - 44 = 596.
    var ow = w - 2f * PadX;
    _ornament.sizeDelta = new Vector2(ow, 28f);
    var tw = Mathf.Min(ow - 120f, Ui.Measure(_title, _title.text).x + 8f);
    _title.rectTransform.sizeDelta = new Vector2(tw, _title.rectTransform.sizeDelta.y);
    // Each rule fills half the space beside the title less 34 units of gaps and diamond, e.g. ow
    // 596 and tw 200 give rw 164 with diamonds at 181 and 415.
    var rw = (ow - tw) * 0.5f - 14f - 6f - 14f;
    _ruleL.rectTransform.sizeDelta = _ruleR.rectTransform.sizeDelta = new Vector2(rw, 1f);
    _diaL.anchoredPosition = new Vector2(rw + 14f + 3f, 0f);
    _diaR.anchoredPosition = new Vector2(ow - rw - 14f - 3f, 0f);

    // Tab width is capped at TabW, e.g. six tabs in 596 give floor(566 / 6) = 94.
    var uw = Mathf.Min(TabW, Mathf.Floor((ow - (_n - 1) * 6f) / _n));
    // The step spreads the tabs so the last tab's right edge meets the inner width, e.g. (596 -
    // 94) / 5 = 100.4.
    var gp = _n > 1 ? (ow - uw) / (_n - 1) : 0f;
    // Below 70 units the labels are hidden and the icon drops to centre, e.g. nine tabs in 596
    // give 60.
    var icon_only = uw < IconOnlyW;
    for (var i = 0; i < _order.Count; i++) {
      var t = _order[i];
      _tabs[t].anchoredPosition = new Vector2(PadX + i * gp, -56f);
      _tabs[t].sizeDelta        = new Vector2(uw, _tabs[t].sizeDelta.y);
      var tx  = _tabTexts[t].rectTransform;
      tx.sizeDelta = new Vector2(uw - 6f, tx.sizeDelta.y);
      // Labels are activated or deactivated only when their state differs.
      if (_tabTexts[t].gameObject.activeSelf == icon_only) _tabTexts[t].gameObject.SetActive(!icon_only);
      _tabIcons[t].rectTransform.anchoredPosition = new Vector2(0f, icon_only ? -24f : -13f);
    }
  }

  public void Tick(bool open, bool chestShown, float width) {
    // Runs before the _applied check, so the gear dot follows WhatsNew even while the vanilla
    // panel is in use.
    if (_gearVer != WhatsNew.Version) {
      _gearVer = WhatsNew.Version;
      var un = WhatsNew.AnyUnseen;
      if (_gearDot.gameObject.activeSelf != un) _gearDot.gameObject.SetActive(un);
    }
    if (!_applied) return;

    // The ornament's rules are realigned around the title whenever its text
    // changes.
    if (open && _aligned != _title.text && Ui.AlignRules(_title, 28f,
          _ruleL.rectTransform,_ruleR.rectTransform,_diaL, _diaR))
      _aligned = _title.text;

    if (!open || chestShown) {
      // Container mode: the panel is hidden. Vanilla runs a FADE, during which
      // the panel is still up, so give the fade back rather than fight it.
      if (!open && !chestShown && (InventoryView.Fading)) return;
      // Reached with a chest shown, or when the inventory is closed and no fade is running.
      Show(false);
      return;
    }
    Show(true);

    var lang = Loc.Stamp;
    var name = Game.instance.GetPlayerProfile().GetName();

    var r = Ratio;
    // The scale is written only on change; width is divided by it so Layout works in unscaled
    // units, e.g. 800 at ratio 1.25 becomes 640.
    if (r != _ratio) { _ratio = r; _panel.localScale = new Vector3(r, r, 1f); }
    width /= r;
    var layout = width != _w;

    // The order is rebuilt when extension visibility changes, when the native Vnei flag flips, or
    // when the order is empty: built-ins 0..5, then tab 6 if Vnei is native, then each shown
    // extension in registration order.
    if (SyncExt() || Mods.Vnei.Native != _vnei || _order.Count == 0) {
      _vnei   = Mods.Vnei.Native;
      layout  = true;
      _tabs[N - 1].gameObject.SetActive(_vnei);
      _order.Clear();
      for (var i = 0; i < N - 1; i++) _order.Add(i);
      if (_vnei) _order.Add(N - 1);
      for (var i = 0; i < _ext.Count; i++) {
        var s = _extShown[i];
        if (_tabs[N + i].gameObject.activeSelf != s) _tabs[N + i].gameObject.SetActive(s);
        if (s) _order.Add(N + i);
      }
      _n = _order.Count;
    }

    // A new Loc.Stamp relabels every tab, and widths may change, so a layout follows.
    if (lang != _lang) {
      _lang = lang;
      _tabTexts[0].text = Loc.TabTexts;
      _tabTexts[1].text = Loc.TabSkills;
      _tabTexts[2].text = Loc.TabAchievements;
      _tabTexts[3].text = Loc.TabTrophies;
      _tabTexts[4].text = Loc.TabPvp;
      _tabTexts[5].text = Loc.TabUnlocks;
      _tabTexts[6].text = Loc.TabVnei;
      for (var i = 0; i < _ext.Count; i++) _tabTexts[N + i].text = _ext[i].Text;
      layout = true;
    }
    if (name != _name) {
      _name         = name;
      _title.text   = name;
      layout        = true;
    }
    if (layout) Layout(width);

    // The unlocks badge is rewritten only when Unlocks' version moves and its unseen count
    // actually differs.
    Unlocks.Ensure();
    if (Unlocks.Version != _unseenVer) {
      _unseenVer = Unlocks.Version;
      var u = Unlocks.Unseen;
      if (u != _unseen) {
        _unseen = u;
        _badge.gameObject.SetActive(u > 0);
        if (u > 0) {
          _badgeText.text = u > 99 ? "99+" : u.ToString();
          var bw = Mathf.Max(24f, Ui.Measure(_badgeText, _badgeText.text).x + 12f);
          _badge.sizeDelta = new Vector2(bw, PadBottom);
          _badgeText.rectTransform.sizeDelta = new Vector2(bw, _badgeText.rectTransform.sizeDelta.y);
        }
      }
    }

    var pvp = _gui.m_pvp.isOn;
    var can = _gui.m_pvp.interactable;
    if (pvp != _pvp) { _pvp = pvp; Paint(4); }
    // The PvP tab dims to 0.45 alpha while the game's toggle is not interactable.
    if (can != _pvpCan) { _pvpCan = can; _tabGroups[4].alpha = can ? 1f : 0.45f; }

    // The position comes from InventoryView.RightAt and the panel is passed to RightAdd;
    // anchoredPosition is written only when it differs.
    var  rc = InventoryView.RightAt(0, Right);
    InventoryView.RightAdd(0, _panel);
    if (_panel.anchoredPosition != rc) _panel.anchoredPosition = rc;
  }
}
