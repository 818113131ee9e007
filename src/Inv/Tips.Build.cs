/*
 * Builds an item's hover tooltip into the shared ItemTip, and skips the rebuild when a signature
 * hash of everything that shapes the tip matches the cached Version. ForItem folds item state,
 * slot context, lock, quick index, language, key version and mod signals into that hash. On a miss
 * it resets the tip, picks a title colour and source, then parses the game's tooltip text.
 * Sections, Resist and AddSet rework t.Rows in place after Parse has filled it. TipSet and Parts
 * are static buffers reused on each call, so each call clears them before use.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;

namespace LanlaNia.Inv {
  public static partial class Tips {
    public static Tip ForItem(ItemDrop.ItemData item, int ctx = Info,
        bool locked = false, int quickIndex = 0) {
      // Each factor goes in as h*31+x, so a change in stack, rounded durability, equip state or
      // context almost always gives a new signature. Durability is rounded, so 99.6 and 99.7 both
      // give 100 and keep the cached tip.
      int h = item.GetHashCode();
      h = h * 31 + item.m_stack;
      h = h * 31 + Mathf.RoundToInt(item.m_durability);
      h = h * 31 + (item.m_equipped ? 1 : 0);
      // Context and lock share one term: Cont (3) locked gives 7 and unlocked gives 6.
      h = h * 31 + ctx * 2 + (locked ? 1 : 0);
      h = h * 31 + quickIndex;
      // XOR with the language stamp and Plugin.KeyVersion, so switching either invalidates every
      // cached item tip.
      h = h ^ Lang ^ Plugin.KeyVersion;
      // Rarity sources, first match wins: EpicLoot, [POV], Runeforging.
      Color epic;
      bool el = EpicLoot.Rarity(item, out epic);
      if (el) {
        h = h * 31 + epic.GetHashCode();
      }
      Color povColor = Color.white;
      string povSrc = null;
      Color povBase;
      // The !el short-circuit skips Pov.Rarity once EpicLoot matched, and povColor then stays
      // white.
      bool pv = !el && Pov.Rarity(item, out povBase, out povColor,
        out povSrc);
      if (pv) {
        h = h * 31 + povColor.GetHashCode();
      }
      Color rfColor = Color.white;
      bool rf = !el && !pv && Runeforging.Frame(item, out rfColor);
      if (rf) {
        h = h * 31 + rfColor.GetHashCode();
      }
      // The custom name is hashed whatever the rarity source, but it becomes the title only when
      // EpicLoot didn't match.
      string cn = Runeforging.CustomName(item);
      if (cn != null) {
        h = h * 31 + cn.GetHashCode();
      }
      int vl = Ves.Level(item);
      h = h * 31 + vl;
      h = h * 31 + Harvest.Sig(item);
      h = h * 31 + Pov.AffixSig(item);
      // Ves combine scroll in the grid: 2 when it can combine with the
      // player's inventory, 1 when it can't.
      int scroll = ctx == 0 && Ves.IsCombineScroll(item)
        ? (Ves.CanCombine(item,
             Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null)
             ? 2 : 1)
        : 0;
      h = h * 31 + scroll;
      // Whole seconds go in, so the tip rebuilds at least once a second.
      h = h * 31 + (int)Time.unscaledTime;
      // Holding Details changes the version for rarity items.
      bool more = el || pv;
      // While Details is held, rarity items get a different version, which forces a rebuild on
      // press and release.
      if (more && DetailsHeld) {
        h = h * 31 + 7;
      }
      // A hit returns the same shared Tip object; the next miss overwrites it, so callers must not
      // keep it across calls.
      if (h == ItemTip.Version) {
        return ItemTip;
      }

      // Reset stores h as the new Version. The title is the EpicLoot display name, else the custom
      // name, else the shared name, with the Ves suffix when the level is above zero.
      Tip t = ItemTip.Reset(
        Loc.Item(el ? EpicLoot.DisplayName(item)
          : (cn ?? item.m_shared.m_name),
          out Color? nameCol) +
        (vl > 0 ? Ves.Suffix(item) : ""), h);
      // Same order as the rarity lookups. The first matching branch sets colour and source, and
      // Loc.Item's name colour applies only when no mod branch matched.
      if (el) {
        t.TitleColor = epic;
        t.Source = "EpicLoot";
      } else if (pv) {
        t.TitleColor = povColor;
        t.Source = povSrc;
      } else if (rf) {
        t.TitleColor = rfColor;
        t.Source = "Balrond Runeforging · " +
          Runeforging.Label(Runeforging.Level(item));
      } else if (vl > 0) {
        t.Source = "Valheim Enchantment System";
      } else if (nameCol.HasValue) {
        t.TitleColor = nameCol.Value;
      } else if (Quiver.Is(item)) {
        t.Source = "BetterArchery";
      } else if (Bbh.Is(item)) {
        t.Source = "BowsBeforeHoes";
      }
      string sub = Category(item);
      // Stack progress appears only for stackable items, formatted through Loc.Of.
      if (item.m_shared.m_maxStackSize > 1) {
        sub += " · " + string.Format(Loc.Of,
          item.m_stack, item.m_shared.m_maxStackSize);
      }
      if (item.m_equipped) {
        sub += " · " + Loc.Equipped;
      }
      t.Sub = sub;
      // VNEI recipe lookup key: the shared name, the prefab name as
      // an alternative.
      t.VneiKey = item.m_shared.m_name;
      t.VneiAlt = item.m_dropPrefab
        ? item.m_dropPrefab.name : null;
      // Tooltip-only icon and rarity colour; one setting covers both.
      if (Plugin.TooltipIcon.Value) {
        t.Icon = item.GetIcon();
      }
      // With the setting on but no rarity source, Rarity keeps whatever Reset left.
      if (!Plugin.TooltipIcon.Value) {
        t.Rarity = null;
      } else if (el) {
        t.Rarity = epic;
      } else if (pv) {
        t.Rarity = povColor;
      } else if (rf) {
        t.Rarity = rfColor;
      } else if (vl > 0) {
        t.Rarity = Ves.Tint(item, vl);
      }
      if (locked) {
        t.Warn = ctx == Cont
          ? Loc.TipLockedC : Loc.TipLocked;
      }
      // Set lines are cut into TipSet before parsing so they don't become ordinary stat rows.
      // TipSet is cleared first so a non-set item never shows the previous item's set.
      string full = item.GetTooltip(-1);
      TipSet.Clear();
      if (!string.IsNullOrEmpty(item.m_shared.m_setName)) {
        full = CraftData.CutSet(full, TipSet, item);
      }
      // Order matters: Sections sorts only the parsed rows, so harvest and POV rows come after the
      // bands and the set card goes last.
      Parse(t, full, item);
      Sections(t);
      Harvest.Fill(t, item);
      PovRows(t, item);
      if (TipSet.Any) {
        AddSet(t, TipSet);
      }
      t.HasScroll = Ves.ScrollFor(item, null,
        out t.Scroll);
      string lmb = Lmb;
      switch (ctx) {
        case Grid:
          t.AddKey(lmb, Loc.TipMove);
          // Right-click label by priority: combine (scroll 2), open (scroll 1), eat for
          // consumables, unequip when equipped, equip when equipable, otherwise use.
          t.AddKey(Rmb, scroll == 2 ? Loc.VesCombine
            : scroll == 1 ? Loc.VesOpen :
            item.m_shared.m_itemType ==
              ItemDrop.ItemData.ItemType.Consumable
              ? Loc.TipEat :
            item.m_equipped ? Loc.TipUnequip :
            item.IsEquipable() ? Loc.TipEquip : Loc.TipUse);
          t.AddKey(LockKey, locked ? Loc.TipUnlock
            : Loc.TipLock);
          break;
        case Equip:
          t.AddKey(Rmb, Loc.TipUnequip);
          t.AddKey(lmb, Loc.TipMove);
          break;
        case Tool:
          string tk = PovGear.ToolKeyName(quickIndex);
          if (tk.Length > 0) {
            t.AddKey(tk, item.m_equipped
              ? Loc.TipUnequip : Loc.TipWield);
          }
          t.AddKey(Rmb, item.m_equipped
            ? Loc.TipUnequip : Loc.TipWield);
          t.AddKey(lmb, Loc.TipMove);
          break;
        case Quick:
          string qk = Plugin.QuickKeyName(quickIndex);
          if (qk.Length > 0) {
            t.AddKey(qk, IsFood(item)
              ? Loc.TipEat : Loc.TipDrink);
          }
          t.AddKey(lmb, Loc.TipMove);
          break;
        case Info:
          // Stat details — nothing to grab or use, so no key hints at all.
          return t;
        case Ammo:
          t.AddKey(lmb, Loc.TipMove);
          if (!item.m_equipped) {
            t.AddKey(Rmb, Loc.TipPickAmmo);
          }
          // An extra ammo key is listed only when Bbh gives a label for this index and the ammo
          // isn't equipped.
          if (quickIndex >= 0) {
            string ak = Bbh.Label(quickIndex);
            if (ak != null && !item.m_equipped) {
              t.AddKey(ak, Loc.TipPickAmmo);
            }
          }
          break;
        // Container slots (Cont) land here: take, split and lock.
        default:
          t.AddKey(lmb, Loc.TipTake);
          t.AddKey(SplitKey, Loc.TipSplit);
          t.AddKey(LockKey, locked ? Loc.TipUnlock : Loc.TipLock);
          break;
      }
      // Info contexts returned earlier, so they never get the trash or details hints.
      if (Plugin.Trash.Value) {
        t.AddKey(TrashKey, Loc.TrashDelete);
      }
      if (more) {
        t.AddKey(Pad.On ? Pad.Label(Pad.Btn.LS) : "Shift", Loc.TipDetails);
      }
      if (!Plugin.TooltipKeys.Value) {
        t.Footer.Clear();
      }
      return t;
    }

    // Damage / Defense / Stats bands, each under its own header, when
    // damage or defense lines share the tip with other lines.
    static void Sections(Tip t) {
      var rows = t.Rows;
      // With fewer than three rows there is nothing worth banding.
      if (rows.Count < 3) {
        return;
      }
      for (int i = 0; i < 3; i++) {
        Parts[i].Clear();
      }
      // Bands: 0 damage, 1 defense, 2 stats. Muted or indented rows inherit the band of the last
      // labelled row.
      int band = 2; // unclassified lines stay in the running band
      int seen = 0;
      for (int i = 0; i < rows.Count; i++) {
        var r = rows[i];
        if (!r.Muted && !r.Indent) {
          string lab = r.Label.TrimEnd(':').Trim();
          band = CraftData.IsDefense(lab) ? 1
            : (CraftData.IsDamage(lab) ? 0 : 2);
          seen |= 1 << band;
        }
        if (band == 1 && !r.Muted && !r.Indent) {
          Resist(ref r);
        }
        Parts[band].Add(r);
      }
      // One band only, or neither damage nor defense: order stays.
      if ((seen & (seen - 1)) == 0 || (seen & 3) == 0) {
        return;
      }
      rows.Clear();
      for (int k = 0; k < 3; k++) {
        if (Parts[k].Count == 0) {
          continue;
        }
        // Split marks where Stats starts, but only when an earlier band was written.
        if (k == 2 && rows.Count > 0) {
          t.Split = rows.Count;
        }
        rows.Add(new Tip.Row() {
          Head = true,
          Label = (k == 1 ? Loc.Defense
            : (k == 0 ? Loc.Damage : Loc.Stats)
            ).ToUpperInvariant() });
        rows.AddRange(Parts[k]);
      }
    }

    // "$inventory_dmgmod: X VS Y" becomes label Y and value X, the value
    // coloured bad when X is a weakness and good otherwise.
    static void Resist(ref Tip.Row r) {
      if (r.Label.TrimEnd(':').Trim() !=
            Localization.instance.Localize(
              "$inventory_dmgmod") ||
          string.IsNullOrEmpty(r.Value)) {
        return;
      }
      // vs <= 0 covers both a missing " VS " and one at the very start, either of which leaves the
      // row as is.
      int vs = r.Value.IndexOf(" VS ",
        StringComparison.Ordinal);
      if (vs <= 0) {
        return;
      }
      string from = r.Value.Substring(0, vs);
      bool weak = false;
      for (int w = 0; w < Weak.Length; w++) {
        if (from == Localization.instance.Localize(
              Weak[w])) {
          weak = true;
        }
      }
      // Skips the four characters of " VS ". For a "Resistant VS Fire" value, the label becomes
      // Fire, the value Resistant and the colour Good.
      r.Label = r.Value.Substring(vs + 4).Trim();
      r.Value = from;
      r.ValueColor = weak ? Bad : Good;
      r.Small = null;
    }

    // Set block: name and progress, then the bonus lines; bonuses not
    // yet active are greyed, and the whole block is carded.
    static void AddSet(Tip t, SetInfo set) {
      // The set block starts a new split, and start records its first row for the card.
      if (t.Rows.Count > 0) {
        t.Split = t.Rows.Count;
      }
      int start = t.Rows.Count;
      // Grey while the set is incomplete; a Size of 0 (unknown) or a full set gets SetColor.
      Color col = set.Size > 0 && set.Have < set.Size
        ? Palette.Ash : SetColor;
      t.AddRow(Loc.SetTitle, set.Name,
        set.Size > 0 ? "(" + set.Have + "/" + set.Size + ")" : null,
        col, col, false, false);
      if (set.Bonus.Count > 0) {
        t.Rows.Add(new Tip.Row() {
          Head = true,
          Label = Loc.TipSetBonus.ToUpperInvariant() });
      }
      for (int i = 0; i < set.Bonus.Count; i++) {
        string line = set.Bonus[i];
        bool on = set.BonusOn[i];
        string need = set.BonusN[i];
        int cut = line.IndexOf(": ", StringComparison.Ordinal);
        Color? tint = on ? (Color?)null : Palette.Ash;
        // Signed's index is tried only for lines with neither ": " nor need text. The character at
        // that index is dropped between label and value.
        int pair = cut <= 0 && need == null
          ? CraftData.Signed(line) : -1;
        if (pair > 0) {
          t.AddRow(line.Substring(0, pair), line.Substring(pair + 1),
            null, tint, tint, false, false);
        } else if (cut <= 0 || need != null) {
          t.AddRow(line, "", null, tint, null, true, false);
        } else {
          t.AddRow(line.Substring(0, cut),
            line.Substring(cut + 2).Trim(), null, tint, tint,
            false, false);
          // The last row is read, edited and written back, so Resist's changes reach the list. An
          // inactive bonus then gets its grey value back over Resist's colour.
          Tip.Row r = t.Rows[t.Rows.Count - 1];
          Resist(ref r);
          if (!on) {
            r.ValueColor = tint;
          }
          t.Rows[t.Rows.Count - 1] = r;
        }
      }
      // Tints every row from start to the end in the block colour.
      t.Card(start, col);
    }
  }
}
