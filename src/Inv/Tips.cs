using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;

namespace LanlaNia.Inv {
  // Item, empty-slot and text tooltips, rebuilt into Tip objects and cached
  // on a signature hash, so an unchanged hover costs one compare per frame.
  public static partial class Tips {
    public const int Grid  = 0;
    public const int Equip = 1;
    public const int Quick = 2;
    public const int Cont  = 3;
    public const int Info  = 4;
    public const int Ammo  = 5;
    public const int Tool  = 6;
    public const int Drink = 7;

    static readonly Tip ItemTip = new Tip();
    static readonly Tip EmptyTip = new Tip();
    /// <summary>
    /// Matches a tag that opens with a letter, '/' or '#', so a lone '&lt;' in text such as "a &lt;
    /// b" survives the strip.
    /// </summary>
    static readonly Regex Tags =
      new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
    /// <summary>
    /// Position tags are swapped for line breaks before splitting, never kept as text.
    /// </summary>
    static readonly Regex Pos =
      new Regex(@"<pos=[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Reused separator array for string.Split, so no array is allocated per parse.
    /// </summary>
    static readonly char[] NewLine = { '\n' };
    // Open <color> values, innermost last, so nested colours close in order.
    static readonly List<string> ColorStack =
      new List<string>(4);
    /// <summary>
    /// Shared buffer for Visible; each call resets it, so its result must be copied out before the
    /// next call.
    /// </summary>
    static readonly StringBuilder Sb =
      new StringBuilder(128);
    // Damage / Defense / Stats rows while Sections sorts them.
    static readonly List<Tip.Row>[] Parts =
      new List<Tip.Row>[] {
        new List<Tip.Row>(8),
        new List<Tip.Row>(8),
        new List<Tip.Row>(8) };
    // Weakness words of a damage modifier line.
    static readonly string[] Weak =
      new string[] {
        "$inventory_slightlyweak", "$inventory_weak",
        "$inventory_veryweak" };
    static readonly Color Good =
      Palette.Hex(0x8FD18A, 1f);
    static readonly Color Bad =
      Palette.Hex(0xE0705F, 1f);
    static readonly SetInfo TipSet = new SetInfo();
    static readonly Color SetColor =
      Palette.Hex(0x26FFFF, 1f);
    // Pair card: two equipped items' stats in one tip.
    static readonly Tip PairTip = new Tip();
    static readonly Tip PartTip = new Tip();

    // Fallback cache for FromText.
    static readonly Tip TextTip =
      new Tip();

    /// <summary>
    /// Slots.Category numbers map to names; any other value, negative included, reads as material.
    /// </summary>
    public static string Category(ItemDrop.ItemData item) {
      switch (Slots.Category(item)) {
        case 0:  return Loc.CatWeapon;
        case 1:  return Loc.CatArmor;
        case 2:  return Loc.CatTool;
        case 3:  return Loc.CatFood;
        default: return Loc.CatMaterial;
      }
    }

    static readonly List<Pov.AffixInfo> PovAffixes =
      new List<Pov.AffixInfo>(8);
    // Affix lines of the item, one per line, without markup — empty and
    // socket affixes and lines already in `have` are skipped.
    public static string PovText(ItemDrop.ItemData item, string have) {
      // Null means "nothing to add", both when the mod is off and when no affix line survives.
      if (!Pov.On || item == null) {
        return null;
      }
      // PovAffixes is shared with PovRows, so it is cleared on entry and again before returning.
      PovAffixes.Clear();
      if (!Pov.Affixes(item, PovAffixes) || PovAffixes.Count == 0) {
        return null;
      }
      StringBuilder sb = null;
      for (int i = 0; i < PovAffixes.Count; i++) {
        Pov.AffixInfo a = PovAffixes[i];
        if (a.Empty || a.Socket) {
          continue;
        }
        string n =
          Tags.Replace(a.Name ?? "", "").Trim();
        string e = Tags.Replace(a.Effect ?? "", "")
          .Trim();
        string full =
          (n.Length > 0 && e.Length > 0) ? n + ": " + e
            : (n + e);
        // A line already contained in `have`, ignoring case, is skipped, so affixes printed in the
        // tooltip text are not listed twice.
        if (full.Length == 0 || (have != null &&
             have.IndexOf(full,
               StringComparison.OrdinalIgnoreCase) >= 0)) {
          continue;
        }
        // The builder is only created once a line survives; with none the result stays null rather
        // than "".
        if (sb == null) {
          sb = new StringBuilder();
        }
        if (sb.Length > 0) {
          sb.Append('\n');
        }
        sb.Append(full);
      }
      PovAffixes.Clear();
      return sb == null ? null : sb.ToString();
    }

    // Normalised rendering of a stat line for dedup against POV affix
    // lines: markup stripped, letters, digits and + - % kept, lowered.
    static readonly Color PovEmpty =
      Palette.Rgba(154, 154, 154, 1f);
    static readonly HashSet<string> PovSeen =
      new HashSet<string>();
    static readonly StringBuilder PovSb =
      new StringBuilder(64);
    /// <summary>
    /// Example: "&lt;color=#fff&gt;+12% Speed&lt;/color&gt;" becomes "+12%speed", so spacing and
    /// markup differences still match.
    /// </summary>
    static string Norm(string s) {
      if (string.IsNullOrEmpty(s)) {
        return "";
      }
      s = Tags.Replace(s, "");
      // Reuses PovSb; the string is built before the next call can clear it.
      StringBuilder sb = PovSb; sb.Length = 0;
      for (int i = 0; i < s.Length; i++) {
        char ch = s[i];
        if (char.IsLetterOrDigit(ch) || ch == '+' ||
            ch == '-' || ch == '%') {
          sb.Append(char.ToLowerInvariant(ch));
        }
      }
      return sb.ToString();
    }

    // POV affixes of this item: the type replaces the category in the
    // sub line, and each affix not already among the stat rows gets a row.
    static void PovRows(Tip t, ItemDrop.ItemData item) {
      PovAffixes.Clear();
      bool have = Pov.Affixes(item, PovAffixes);
      string type = Pov.LastType;
      // The sub line starts with the category, e.g. "Weapon · Equipped"; only that prefix is
      // replaced, so stack and equip parts stay.
      if (!string.IsNullOrEmpty(type) && t.Sub != null) {
        string cat = Category(item);
        if (t.Sub.StartsWith(cat, StringComparison.Ordinal)) {
          t.Sub =
            type + t.Sub.Substring(cat.Length);
        }
      }
      // The type still replaces the category even when Affixes reports no affixes.
      if (!have) {
        return;
      }
      // The stat lines the tooltip already has, normalised.
      PovSeen.Clear();
      for (int i = 0; i < t.Rows.Count; i++) {
        Tip.Row r = t.Rows[i];
        if (!r.Head) {
          // Both the bare label and label plus value are recorded, so an affix matches a row
          // however the stat split it.
          PovSeen.Add(Norm(r.Label));
          PovSeen.Add(Norm(r.Label + r.Value));
        }
      }
      bool emitted = false;
      for (int i = 0; i < PovAffixes.Count; i++) {
        Pov.AffixInfo a = PovAffixes[i];
        string n = Tags.Replace(a.Name, "")
          .Trim();
        string e = Tags.Replace(a.Effect, "")
          .Trim();
        // Name and effect are checked separately; a half already shown is blanked and the other
        // half can still make a row.
        if (n.Length > 0 && PovSeen.Contains(Norm(n))) {
          n = "";
        }
        if (e.Length > 0 &&
            PovSeen.Contains(Norm(e))) {
          e = "";
        }
        if (n.Length == 0 && e.Length == 0) {
          continue;
        }
        if (!emitted) {
          emitted = true;
          // The heading is only added when rows come before it; an affix-only tip has no heading.
          if (t.Rows.Count > 0) {
            t.Rows.Add(new Tip.Row() {
              Head = true,
              Label = Loc.TipPovAffixes
                .ToUpperInvariant() });
          }
        }
        if (n.Length > 0) {
          t.Rows.Add(new Tip.Row() {
            Label = n, Value = "",
            LabelColor = a.Warn
              ? Palette.Blood
              : a.Empty ? PovEmpty : a.Tint,
            Icon = a.Socket });
        }
        if (e.Length > 0) {
          // The effect row is indented only when a name row sits above it.
          t.AddRow(e, "", null, null, null, true,
            n.Length > 0);
        }
      }
    }

    // Colours Valheim uses by default give no tint; only a real colour
    // earns one.
    static Color? Special(string c) {
      // Any of these values, or null, gives no tint; an unparsable colour also gives null.
      if (c == null || c == "orange" || c == "yellow" || c == "white" ||
          c == "#add8e6ff" || c == "#ffffffff" || c == "#c0c0c0ff" ||
          c == "#ffffff" || c == "#808080" || c == "#AAA") {
        return null;
      }
      Color p;
      return ColorUtility.TryParseHtmlString(c, out p)
        ? (Color?)p : null;
    }

    // Index of the '>' closing a tag that opens at i, or -1.
    static int TagEnd(string raw, int i) {
      // Needs at least one character after '<'; the tag body must start with a letter, '/' or '#'.
      if (i + 1 >= raw.Length) {
        return -1;
      }
      char c = raw[i + 1];
      if (!char.IsLetter(c) && c != '/' && c != '#') {
        return -1;
      }
      for (int j = i + 2; j < raw.Length; j++) {
        if (raw[j] == '>') {
          return j;
        }
        // A second '<' before '>' means this '<' opened no tag, so it is kept as text.
        if (raw[j] == '<') {
          return -1;
        }
      }
      return -1;
    }

    // The line without markup; also the colour of its first visible
    // character, the colour of the value after ": ", and whether the line
    // starts in a muted colour.
    static string Visible(string raw, out string first,
        out string value, out bool muted) {
      // Resets the shared buffer but not ColorStack, so a colour opened on one line carries into
      // the next; Parse clears the stack once before its loop.
      Sb.Length = 0;
      first = value = null;
      muted = false;
      bool head = true;
      bool key = false;
      for (int i = 0; i < raw.Length; i++) {
        char c = raw[i];
        int end = c == '<' ? TagEnd(raw, i) : -1;
        if (end > 0) {
          string tag = raw.Substring(i + 1,
            end - i - 1);
          if (tag.StartsWith("color=",
                StringComparison.Ordinal)) {
            ColorStack.Add(tag.Substring(6));
          } else if (tag == "/color" &&
              ColorStack.Count > 0) {
            ColorStack.RemoveAt(
              ColorStack.Count - 1);
          }
          i = end;
          continue;
        }
        string col = ColorStack.Count > 0
          ? ColorStack[ColorStack.Count - 1] : null;
        // Only the first non-blank character decides the line's colour and whether it is muted.
        if (head && c != ' ' && c != '\t') {
          head = false;
          first = col;
          muted = col == "#c0c0c0ff" ||
            col == "#808080";
        }
        if (key && c != ' ') {
          value = col;
          key = false;
        }
        Sb.Append(c);
        // The value colour is taken from the first non-space character after the first ": ".
        if (c == ' ' && Sb.Length >= 2 &&
            Sb[Sb.Length - 2] == ':' && value == null) {
          key = true;
        }
      }
      return Sb.ToString();
    }

    // Folds the language into tooltip signatures, so a language switch
    // rebuilds every cached tip.
    static int Lang {
      // The language stamp's hash, XORed into signatures so the same item in another language
      // never hits the cache.
      get { return Loc.Stamp.GetHashCode(); }
    }
    // Details is a peek, not a toggle: held Shift or a pushed stick.
    static bool DetailsHeld {
      get {
        // Read every frame the tip is built; releasing the key restores the earlier signature.
        return ZInput.GetKey(KeyCode.LeftShift, true) ||
          ZInput.GetKey(KeyCode.RightShift, true) ||
          ZInput.GetButton("JoyLStick") ||
          ZInput.GetButton("JoyRStick");
      }
    }

    // Button names follow the active input — gamepad or keyboard and mouse.
    static string Lmb {
      get {
        return Pad.On
          ? Pad.Label(Pad.Btn.A)
          : Plugin.KeyName(new KeyboardShortcut(
              KeyCode.Mouse0));
      }
    }
    static string Rmb {
      get {
        return Pad.On
          ? Pad.Label(Pad.Btn.X)
          : Plugin.KeyName(new KeyboardShortcut(
              KeyCode.Mouse1));
      }
    }
    static string LockKey {
      get {
        return Pad.On
          ? Pad.Label(Pad.Btn.LS)
          : Plugin.LockName + "+" + Lmb;
      }
    }
    static string SplitKey {
      get {
        return Pad.On
          ? Pad.Chord(Pad.Btn.LT, Pad.Btn.A)
          : "Shift+" + Lmb;
      }
    }
    public static string TrashKey {
      get {
        return Pad.On
          ? Pad.Chord(Pad.Btn.LT, Pad.Btn.Y)
          : Plugin.KeyName(Plugin.TrashKey.Value);
      }
    }
  }
}
