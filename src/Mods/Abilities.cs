using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods {

/// Epic Loot's ability bar. Its three slots are private fields (icon, binding text, cooldown
/// progress and text) and are read back through reflection. The mod's own bar is hidden while
/// TalmeVik is active.
public static class Abilities {
  public const int Max = 3;

  /// One row's live data; `Seconds` is the cooldown text re-parsed only on change.
  public struct Slot { public bool On; public Sprite Icon; public string Key; public float Left; public int Seconds; }
  public static readonly Slot[] Slots = new Slot[Max];

  static readonly GameObject[] Go = new GameObject[Max];
  static readonly Image[] Img = new Image[Max];
  static readonly Image[] Prog = new Image[Max];
  static readonly Text[] Bind = new Text[Max];
  static readonly Text[] Cd = new Text[Max];
  static readonly string[] CdLast = new string[Max];
  static Type _bar;
  static FieldInfo _icons; // AbilityIcons (the 3 slots)
  static FieldInfo _fIcon, _fBind, _fProg, _fText; // the slot's own writes, read back
  static Component _barComp;
  static CanvasGroup _group;
  static float _poll;
  static int _count;

  /// True once the live view found its own fields.
  public static bool Ready => _barComp;

  internal static void Probe() {
    _bar = TypeLookup.Find("EpicLoot.Abilities.AbilityBar");
    var it = TypeLookup.Find("EpicLoot.Abilities.AbilityIcon");
    if (_bar == null || it == null) return;
    _icons = AccessTools.Field(_bar, "AbilityIcons");
    _fIcon = AccessTools.Field(it, "Icon");
    _fBind = AccessTools.Field(it, "Binding");
    _fProg = AccessTools.Field(it, "CooldownProgress");
    _fText = AccessTools.Field(it, "CooldownText");
    if (_icons == null || _fIcon == null || _fBind == null || _fProg == null || _fText == null) _bar = null;
  }

  /// Hide/show per frame: true while at least one slot shows.
  public static bool Tick() {
    if (_bar == null) return false;
    if (!_barComp && !Find()) return false;
    // The mod's bar is made invisible and click-through while this interface is active, and is
    // restored when it is not.
    bool barOn = Plugin.Active;
    float a = barOn ? 0f : 1f;
    if (_group.alpha != a) { _group.alpha = a; _group.blocksRaycasts = !barOn; }

    bool any = false;
    for (int i = 0; i < Max; i++) {
      ref Slot s =ref Slots[i];
      // Slots past the count the bar reported stay off.
      s.On = i < _count && Go[i] && Go[i].activeSelf;
      if (!s.On) continue;
      any = true;
      s.Icon = Img[i] ? Img[i].sprite : null;
      s.Key = Bind[i] && Bind[i].enabled ? Bind[i].text : null;
      s.Left = Prog[i] && Prog[i].enabled ? Prog[i].fillAmount : 0f;
      var t = Cd[i] && Cd[i].enabled ? Cd[i].text : null;
      // The text is parsed only when it changes, so a steady countdown costs one string compare
      // per frame.
      if (t != CdLast[i]) { CdLast[i] = t; s.Seconds = Parse(t); }
    }
    return any;
  }

  static bool Find() {
    // A missing bar is searched for at most once a second of unscaled time, so pausing does not
    // stall the retry.
    if (Time.unscaledTime < _poll) return false;
    _poll = Time.unscaledTime + 1f;
    var h = global::Hud.instance;
    if (!h || !h.m_rootObject) return false;
    var bar = h.m_rootObject.GetComponentInChildren(_bar, true);
    // The bar is looked up including inactive children, so a hidden bar is still found.
    if (!bar || !(_icons.GetValue(bar) is IList list)) return false;
    _count = Mathf.Min(Max, list.Count);
    for (int i = 0; i < _count; i++) {
      var v = list[i] as Component;
      Go[i] = v ? v.gameObject : null;
      Img[i] = v ? _fIcon.GetValue(v) as Image : null;
      Bind[i] = v ? _fBind.GetValue(v) as Text : null;
      Prog[i] = v ? _fProg.GetValue(v) as Image : null;
      Cd[i] = v ? _fText.GetValue(v) as Text : null;
      CdLast[i] = null;
    }
    _barComp = bar;
    // Fields are re-read on every find because a rebuilt bar holds new slot objects.
    _group = bar.GetComponent<CanvasGroup>() ?? bar.gameObject.AddComponent<CanvasGroup>();
    return true;
  }

  static int Parse(string t) {
    if (string.IsNullOrEmpty(t)) return 0;
    int c = t.IndexOf(':');
    // Plain "45" reads as 45 s, "1:30" as 90 s; unparsable parts count as 0.
    if (c < 0) return int.TryParse(t, out var s) ? s : 0;
    int.TryParse(t.Substring(0, c), out int mn);
    int.TryParse(t.Substring(c + 1), out int sec);
    return mn * 60 + sec;
  }

}

}
