using System;
using BepInEx.Configuration;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;

namespace LanlaNia.Inv {
  public static partial class Tips {
    // Empty slot: the slot's name, the category it takes, and the key
    // that acts on it right now.
    public static Tip Empty(string title, string sub,
        bool locked, int ctx, string key = null,
        string source = null) {
      // A null title throws here; sub may be null.
      int h = title.GetHashCode() * 31 +
        (sub != null ? sub.GetHashCode() : 0);
      h = h * 31 + ctx * 2 + (locked ? 1 : 0);
      h = h ^ Lang ^ Plugin.KeyVersion;
      if (source != null) {
        // Multiplied by 17, not 31, so a source cannot line up with terms mixed in earlier.
        h = h * 17 + source.GetHashCode();
      }
      if (h == EmptyTip.Version) {
        return EmptyTip;
      }
      Tip t = EmptyTip.Reset(title, h);
      t.Sub = sub;
      t.Source = source;
      if (locked) {
        t.Warn = Loc.EmptyLocked;
      }
      // The slot's own key is shown only when one is given; grid and container slots show the lock
      // key instead.
      if (ctx == Grid || ctx == Cont) {
        t.AddKey(LockKey, locked ? Loc.TipUnlock : Loc.TipLock);
      } else if (ctx == Quick && !string.IsNullOrEmpty(key)) {
        t.AddKey(key, Loc.TipEat);
      } else if (ctx == Drink && !string.IsNullOrEmpty(key)) {
        t.AddKey(key, Loc.TipDrink);
      } else if (ctx == Tool && !string.IsNullOrEmpty(key)) {
        t.AddKey(key, Loc.TipWield);
      } else if (ctx == Ammo && !string.IsNullOrEmpty(key)) {
        t.AddKey(key, Loc.TipArrowCycle);
      }
      if (!Plugin.TooltipKeys.Value) {
        t.Footer.Clear();
      }
      return t;
    }

    // Combined card for two items worn in one slot: both stat blocks one
    // under the other, with the main item's key hints.
    public static Tip ForPair(ItemDrop.ItemData main,
        ItemDrop.ItemData second, string slot, string source) {
      // Built first so its version, tied to the main item, feeds the pair hash; the pair rebuilds
      // when it does.
      Tip head = ForItem(main, Equip, false, 0);
      int h = head.Version * 31 + second.GetHashCode();
      h = h * 31 + Mathf.RoundToInt(second.m_durability);
      if (h == PairTip.Version) {
        return PairTip;
      }
      Tip t = PairTip.Reset(Loc.Item(main.m_shared.m_name) + " + " +
        Loc.Item(second.m_shared.m_name), h);
      t.Sub = slot + " · " + Loc.Equipped;
      t.Source = source;
      // Split falls between the two blocks, so each item is its own part.
      Part(t, main);
      t.Split = t.Rows.Count;
      Part(t, second);
      for (int i = 0; i < head.Footer.Count; i++) {
        t.Footer.Add(head.Footer[i]);
      }
      return t;
    }

    // One item's block inside the pair card: its name, its body line,
    // then its parsed stat rows.
    static void Part(Tip t, ItemDrop.ItemData item) {
      // Version 0 on reset; the scratch tip is rebuilt on every call.
      Tip part = PartTip.Reset(Loc.Item(item.m_shared.m_name), 0);
      Parse(part, item.GetTooltip(-1), item);
      Color povBase;
      Color povColor;
      string povSrc;
      bool pv = Pov.Rarity(item, out povBase, out povColor, out povSrc);
      t.AddRow(Loc.Item(item.m_shared.m_name), null, null,
        pv ? povColor : Palette.Gold, null, false, false);
      if (!string.IsNullOrEmpty(part.Body)) {
        t.AddRow(part.Body, null, null, null, null, true, false);
      }
      for (int i = 0; i < part.Rows.Count; i++) {
        t.Rows.Add(part.Rows[i]);
      }
    }

    // Title and sub line from another handler, cached on a content hash.
    public static Tip Text(Tip cache,
        string title, string body = null) {
      // Not mixed with the language stamp; strings that are already localized change the hash when
      // the language does.
      int h = title.GetHashCode() * 31 +
        (body != null ? body.GetHashCode() : 0);
      if (cache.Version == h) {
        return cache;
      }
      cache.Reset(title, h);
      cache.Sub = body;
      return cache;
    }

    // Localized topic as title, text parsed like an item tooltip; with no
    // title the body moves up into it.
    public static Tip FromText(Tip cache, string topic, string text) {
      // Null when both are empty; if only one is given, a tip is still built.
      if (string.IsNullOrEmpty(topic) && string.IsNullOrEmpty(text)) {
        return null;
      }
      int h = (topic != null ? topic.GetHashCode() : 0) * 31 +
        (text != null ? text.GetHashCode() : 0);
      h ^= Lang;
      // Without a caller cache, all such tips share TextTip, so only the last one built stays
      // valid.
      Tip t = cache ?? TextTip;
      if (t.Version == h) {
        return t;
      }
      string title = Tags.Replace(
        Localization.instance.Localize(topic ?? ""), "").Trim();
      t.Reset(title, h);
      if (!string.IsNullOrEmpty(text)) {
        Parse(t, text, null);
      }
      if (title.Length == 0 && t.Body != null) {
        t.Title = t.Body;
        t.Body = null;
      }
      return t;
    }
  }
}
