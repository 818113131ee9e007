using System;
using System.Globalization;
using UnityEngine;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;

namespace LanlaNia.Inv {
  public static partial class Tips {
    // GetTooltip's text, line by line: the first line is the body; stat
    // lines become label + value rows, other lines plain rows. Lines that
    // repeat the title, the body or the item's description are dropped.
    static void Parse(Tip t, string text,
        ItemDrop.ItemData item = null) {
      // Position tags carry no markup we draw; each starts a new line.
      string[] lines = Pos.Replace(
        Localization.instance.Localize(text),
        "\n").Split(NewLine);
      // Some authors print their own description again as a line.
      string desc = item != null
        ? Tags.Replace(Localization.instance
            .Localize(item.m_shared.m_description),
            "").Trim()
        : null;
      // With Runeforging on, its header line and following blank lines are skipped, so the next
      // line becomes the body.
      int from = 0;
      if (Runeforging.On) {
        string hd;
        string mh;
        bool rt;
        if (lines.Length > 1 &&
            Runeforging.IsHeader(
              Visible(lines[0], out hd, out mh,
                out rt).Trim())) {
          from = 1;
          while (from < lines.Length &&
              Visible(lines[from], out mh, out hd,
                out rt).Trim().Length == 0) {
            from++;
          }
        }
      }
      // Once per text, since Visible carries the colour stack from line to line.
      ColorStack.Clear();
      bool wrapped = false;
      // After an adrenaline line every further line is an indented row.
      bool adrenaline = false;
      for (int i = from; i < lines.Length; i++) {
        // Valheim Enchantment System's status notes are dropped.
        string line = Ves.StripStatus(lines[i]);
        bool lead = line.Length > 0 && line[0] == ' ';
        string raw = Visible(line,
          out string first, out string val,
          out bool end);
        string topic = raw.Trim();
        if (topic.Length == 0 ||
            Ves.IsStatus(topic)) {
          continue;
        }
        // The first shown line becomes the body, not a row.
        if (i == from) {
          t.Body = topic;
          continue;
        }
        // Only lines over 20 characters are matched inside the description, so short words like
        // "Fire" are not dropped.
        if (topic == t.Body || topic == t.Title ||
            (topic.Length > 20 && desc != null &&
              desc.Contains(topic))) {
          continue;
        }
        if (topic ==
            Localization.instance
              .Localize(
                "$achievements_cheated_item_inventory")
              .Trim()) {
          t.Note = topic;
          continue;
        }
        // A line indented with a space counts as muted too.
        end |= lead;
        // Muted lines get no tint; others get one only from a non-default colour.
        Color? tint = end ? null : Special(first);
        int cut = topic.IndexOf(": ", StringComparison.Ordinal);
        if (!adrenaline && cut > 0 &&
            CraftData.IsAdrenaline(topic, cut)) {
          adrenaline = true;
          wrapped = false;
          t.AddRow(topic.Substring(0, cut), "", null, tint, null,
            false, false);
          // The rest after the adrenaline label is reparsed as a row, so it drops its muted state
          // and colours.
          topic = topic.Substring(cut + 2).Trim();
          if (topic.Length == 0) {
            continue;
          }
          cut = topic.IndexOf(": ",
            StringComparison.Ordinal);
          end = false;
          tint = null;
          val = null;
        }
        if (adrenaline) {
          int pair = cut <= 0
            ? CraftData.Signed(topic) : -1;
          if (pair > 0) {
            t.AddRow(topic.Substring(0, pair), topic.Substring(pair + 1),
              null, null, null, false, true);
          } else if (cut <= 0) {
            t.AddRow(topic, "", null, null, null, true, true);
          } else {
            string vv = topic.Substring(cut + 2).Trim();
            string die = null;
            int at = vv.IndexOf(" (",
              StringComparison.Ordinal);
            if (at > 0) {
              die = vv.Substring(at + 1);
              vv = vv.Substring(0, at);
            }
            t.AddRow(topic.Substring(0, cut), vv, die,
              null, null, false, true);
          }
          continue;
        }
        if (cut <= 0 || end) {
          t.AddRow(topic, "", null, tint, null, end,
            lead || (end && wrapped));
          if (!end) {
            // A plain line ending in ':' indents the muted lines after it.
            wrapped = topic[topic.Length - 1]
              == ':';
          }
          continue;
        }
        wrapped = false;
        Color? col = Special(val);
        string key = topic.Substring(0, cut);
        string v = topic.Substring(cut + 2).Trim();
        string small = null;
        // A trailing " (...)" goes into the small text.
        int live = v.IndexOf(" (",
          StringComparison.Ordinal);
        // Example: "25 (20-30)" gives value "25" and small "(20-30)".
        if (live > 0) {
          small = v.Substring(live + 1);
          v = v.Substring(0, live);
        }
        t.AddRow(key, v, small, tint, col, false, false);
      }
      // Rows whose label starts with a symbol glyph share one heading and
      // are carded in the first one's colour.
      int from2 = -1;
      int to2 = -1;
      for (int i = 0; i < t.Rows.Count; i++) {
        string rl = t.Rows[i].Label;
        if (string.IsNullOrEmpty(rl) ||
            t.Rows[i].Muted ||
            char.GetUnicodeCategory(rl[0]) !=
              UnicodeCategory.OtherSymbol) {
          continue;
        }
        if (from2 < 0) { from2 = i; }
        to2 = i;
      }
      if (from2 >= 0) {
        Color band = t.Rows[from2].LabelColor
          ?? t.TitleColor ?? Palette.Hex(0xE0B53F, 1f);
        t.Rows.Insert(from2, new Tip.Row() {
          Head = true,
          Label = Loc.TipEffects.ToUpperInvariant() });
        // The header shifts the range down one, and it is carded along with the rows.
        to2++;
        for (int i = from2; i <= to2; i++) {
          var e = t.Rows[i];
          e.Card = band;
          t.Rows[i] = e;
        }
      }
    }

    static bool IsFood(ItemDrop.ItemData item) {
      return item.m_shared.m_food > 0f ||
        item.m_shared.m_foodStamina > 0f ||
        item.m_shared.m_foodEitr > 0f;
    }
  }
}
