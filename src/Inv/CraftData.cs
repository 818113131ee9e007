using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Inv;

/// <summary>
/// Tooltip parsing and crafting lookups. The shared buffers (Tmp, SeLines, Seen, Sb) are reused
/// between calls, so none of these methods is re-entrant, and a returned list or string built from
/// them must not be held across another call.
/// </summary>
public static class CraftData
{
    private static string _lang;
    private static string _adren;
    // the game ships a full English table that the runtime trims down to the active
    // language -- so a translated install carries every name in English in a text field
    // we already hold. loaded once, so a material that reads "Kohle" still matches "charcoal"
    private static Dictionary<string, string> _en;

    /// <summary>
    /// Returns the text between the first "&lt;color=" and the next '&gt;', e.g.
    /// "&lt;color=white&gt;Helmet" gives "white". Returns null when there is no tag or it never
    /// closes.
    /// </summary>
    private static string ColorOf(string raw)
    {
        int a = raw.IndexOf("<color=", StringComparison.Ordinal);
        if (a < 0) return null;
        int e = raw.IndexOf('>', a + 7);
        return e < 0 ? null : raw.Substring(a + 7, e - a - 7);
    }

    /// <summary>
    /// Counts the local player's equipped items whose set name matches. With no player or an empty
    /// set name this is 0, so the set card shows nothing worn.
    /// </summary>
    private static int Equipped(string setName)
    {
        var p = Player.m_localPlayer;
        if (!p || string.IsNullOrEmpty(setName)) return 0;
        var all = p.GetInventory().GetAllItems();
        int n = 0;
        for (int i = 0; i < all.Count; i++)
            if (all[i].m_equipped && all[i].m_shared.m_setName == setName) n++;
        return n;
    }

    // the set's member items, read off the database so each carries its own icon. fixed per
    // set for the whole session, so it's built once. no database yet -> null
    private static readonly Dictionary<string, List<string>> SetPieces = new();

    /// <summary>
    /// A null from here is not cached, so the scan is tried again once the database exists. An
    /// empty list is cached, though, and stays empty for the session.
    /// </summary>
    private static List<string> PiecesOf(string setName)
    {
        if (SetPieces.TryGetValue(setName, out var got)) return got;
        var db = ObjectDB.instance;
        if (!db) return null;
        var list = new List<string>(4);
        for (int i = 0; i < db.m_items.Count; i++)
        {
            var drop = db.m_items[i] ? db.m_items[i].GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            var s = drop.m_itemData.m_shared;
            // A duplicate item name in the database is added only once, so the card lists each
            // piece a single time.
            if (s.m_setName == setName && !list.Contains(s.m_name)) list.Add(s.m_name);
        }
        SetPieces[setName] = list;
        return list;
    }

    // is this member piece currently worn?
    private static bool Worn(string token)
    {
        var p = Player.m_localPlayer;
        if (!p) return false;
        var all = p.GetInventory().GetAllItems();
        for (int i = 0; i < all.Count; i++)
            if (all[i].m_equipped && all[i].m_shared.m_name == token) return true;
        return false;
    }

    /// <summary>
    /// Keeps Pieces and PieceOn index-aligned. A repeat name never adds a second row, and it can
    /// only turn a piece on, never off, so once any source sees it worn it stays worn.
    /// </summary>
    private static void AddPiece(SetInfo set, string name, bool on)
    {
        int i = set.Pieces.IndexOf(name);
        if (i < 0)
        {
            set.Pieces.Add(name);
            set.PieceOn.Add(on);
        }
        else if (on) set.PieceOn[i] = true;
    }

    // a set effect with several lines is told as ONE tooltip row: the name, then the lines
    // run on below it. split it into a row per effect, the first one keeping the piece count
    private static void Expand(SetInfo set, ItemDrop.ItemData item)
    {
        var eff = item?.m_shared.m_setStatusEffect;
        // This only runs when exactly one bonus row was read. With zero or several rows there is
        // nothing single to split, and the effect's text would double up.
        if (eff == null || set.Bonus.Count != 1) return;
        string raw;
        // A status effect's tooltip builder can throw on an item that isn't fully set up. The set
        // card then keeps its single row instead of losing the tooltip.
        try { raw = eff.GetTooltipString(); } catch { return; }
        if (string.IsNullOrEmpty(raw)) return;

        var lines = Localization.instance.Localize(raw).Split(NewLine);
        SeLines.Clear();
        for (int i = 0; i < lines.Length; i++)
        {
            string s = Tags.Replace(lines[i], "").Trim();
            if (s.Length > 0) SeLines.Add(s);
        }
        // With one line there is nothing to split, so the original row is left alone.
        if (SeLines.Count < 2) return;

        // The piece count and the on state are taken before the lists are cleared. Each split row
        // inherits the on state, but only the first row keeps the count.
        string count = set.BonusN[0];
        bool on = set.BonusOn[0];
        set.Bonus.Clear();
        set.BonusN.Clear();
        set.BonusOn.Clear();
        for (int i = 0; i < SeLines.Count; i++)
        {
            set.BonusN.Add(i == 0 ? count : null);
            set.Bonus.Add(SeLines[i]);
            set.BonusOn.Add(on);
        }
        SeLines.Clear();
    }

    private static readonly string[] DamageKeys =
    {
        "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
        "$inventory_chop", "$inventory_pickaxe", "$inventory_fire", "$inventory_frost",
        "$inventory_lightning", "$inventory_poison", "$inventory_spirit",
        "$item_blockarmor", "$item_blockforce", "$item_parrybonus", "$item_parryadrenaline",
        "$item_armor", "$item_deflection", "$inventory_dmgmod", "$item_knockback", "$item_backstab"
    };

    // the labels that count as defence
    private static readonly string[] DefenseKeys =
    {
        "$item_blockarmor", "$item_blockforce", "$item_parrybonus", "$item_parryadrenaline",
        "$item_armor", "$item_deflection", "$inventory_dmgmod"
    };

    // the damage-modifier words that mean the wearer is weak to that damage
    private static readonly string[] WeakKeys = { "$inventory_slightlyweak", "$inventory_weak", "$inventory_veryweak" };

    private static readonly HashSet<string> Damage = new();
    private static readonly HashSet<string> Defense = new();
    /// <summary>
    /// Matches a rich-text tag such as "&lt;color=#fff&gt;" or "&lt;/b&gt;". Requiring a letter or
    /// '#' after '&lt;' leaves a plain "&lt;5" in the text untouched.
    /// </summary>
    private static readonly Regex Tags = new(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
    private static readonly char[] NewLine = { '\n' };

    /// <summary>
    /// A loose line of up to this many characters is a note. A longer one joins the extra text.
    /// </summary>
    private const int NoteWidth = 36;

    public static readonly SetInfo Set = new();
    private static readonly SetInfo Scratch = new();

    // station name -> 1 + the number of extensions that exist for it, scanned once
    private static readonly Dictionary<string, int> MaxLevels = new();
    // station name -> its extensions' names, kept from the same scan so the missing ones
    // can be listed without walking the prefabs again
    private static readonly Dictionary<string, List<string>> ExtNames = new();
    // station name -> what it can do: 1 = repair, 2 = upgrade
    private static readonly Dictionary<string, int> Caps = new(16);

    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
    private static readonly AccessTools.FieldRef<CraftingStation, List<StationExtension>> Attached =
        AccessTools.FieldRefAccess<CraftingStation, List<StationExtension>>("m_attachedExtensions");
    // the extension's own Piece, not the station's
    private static readonly AccessTools.FieldRef<StationExtension, Piece> ExtPiece =
        AccessTools.FieldRefAccess<StationExtension, Piece>("m_piece");

    private static readonly List<string> Tmp = new(8);
    private static readonly List<string> SeLines = new(8);   // the lines one set effect tells, pulled apart
    private static readonly HashSet<string> Seen = new();
    private static readonly StringBuilder Sb = new(64);

    /// <summary>
    /// splits one tooltip line into a (label, value, tone) triple. returns false for a line
    /// that isn't a stat, and the caller prints it unchanged. tone is 1 for a damage modifier
    /// and 2 when that modifier is a weakness
    /// </summary>
    public static bool SplitStat(string line, out string label, out string value, out int tone)
    {
        label = value = null; tone = 0;
        // A line with ": " is a labelled stat. Without it, the line can still count as a stat when
        // it ends in a signed number, such as "Stamina +5".
        int sep = line.IndexOf(": ", StringComparison.Ordinal);
        if (sep > 0)
        {
            label = line.Substring(0, sep).Trim();
            value = line.Substring(sep + 2).Trim();
            // the game writes a modifier as "<strength> VS <damage type>" -- split it so the
            // damage type becomes the label and the strength the value
            if (label == Localization.instance.Localize("$inventory_dmgmod"))
            {
                // " VS " needs a non-empty strength before it. Without it the value stays as
                // written and tone stays 0.
                int vs = value.IndexOf(" VS ", StringComparison.Ordinal);
                if (vs > 0)
                {
                    string hit = value.Substring(0, vs);
                    label = value.Substring(vs + 4).Trim();
                    value = hit; tone = 1;
                    for (int k = 0; k < WeakKeys.Length; k++)
                        if (hit == Localization.instance.Localize(WeakKeys[k])) tone = 2;
                }
            }
            return label.Length > 0 && value.Length > 0;
        }
        int v = Signed(line);
        // A return of 0 would mean an empty label, so only a positive index counts as a stat.
        if (v <= 0) return false;
        label = line.Substring(0, v).Trim();
        value = line.Substring(v + 1).Trim();
        return true;
    }

    /// <summary>
    /// Drops repeated lines, keeping the first copy. Only lines longer than 20 characters after
    /// trimming are compared, so short repeats such as blank lines or "+5" stay in.
    /// </summary>
    public static string Unrepeat(string text)
    {
        if (text.IndexOf('\n') < 0) return text;
        var lines = text.Split('\n');
        var seen = new HashSet<string>();
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            string key = lines[i].Trim();
            if (key.Length > 20 && !seen.Add(key)) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(lines[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// the change between two values: "+3.6", with the new value's unit behind it.
    /// null when nothing changed, empty when either side isn't a number
    /// </summary>
    public static string Delta(string before, string after)
    {
        // Equal strings return null without being parsed, so "abc" → "abc" reports no change
        // rather than "".
        if (before == after) return null;
        if (!Num(before, out float b, out string bs) || !Num(after, out float a, out string asuf)) return "";

        float d = a - b;
        // Below 0.0001 the difference is float noise left by the conversion, and it is treated as
        // no change.
        if (Mathf.Abs(d) < 0.0001f) return null;

        // mirror the source's own decimals: the delta came from floats, so without this the
        // subtraction hands back 14.400017
        int dec = Mathf.Max(Decimals(before), Decimals(after));
        // A gain gets '+'. A loss gets the U+2212 minus the game writes, so the delta matches the
        // game's own signs.
        string text = (d > 0 ? "+" : "−") + Mathf.Abs(d).ToString("F" + dec, CultureInfo.InvariantCulture).Replace('.', Sep(after));

        // the value's unit rides along as-is
        return asuf.Length > 0 ? text + asuf : text;
    }

    // the source's own decimal separator, found rather than read off the culture
    private static char Sep(string s) => s.IndexOf(',') >= 0 ? ',' : '.';
    private static int Decimals(string s)
    {
        // Counts only the digits after the first separator: "1.25 kg" gives 2. A thousands
        // separator would be counted the same way.
        int p = s.IndexOfAny(new[] { '.', ',' });
        if (p < 0) return 0;
        int n = 0;
        for (int i = p + 1; i < s.Length && char.IsDigit(s[i]); i++) n++;
        return n;
    }

    // the leading number, sign included. '−' is the MINUS SIGN (U+2212) the game writes
    private static bool Num(string s, out float v, out string suffix)
    {
        v = 0; suffix = "";
        int i = 0;
        // One leading sign of any of the three kinds is skipped here and kept for the parse.
        if (i < s.Length && (s[i] == '-' || s[i] == '−' || s[i] == '+')) i++;
        int start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ',')) i++;
        // A string with no digit after the sign, such as "-" or "abc", is not a number.
        if (i == start) return false;
        // A comma is read as the decimal point, so "1,5" parses as 1.5. The game's minus sign is
        // mapped to '-' so the invariant parse accepts it.
        if (!float.TryParse(s.Substring(0, i).Replace(',', '.').Replace('−', '-'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
        suffix = s.Substring(i).Trim();      // the unit, as written
        return true;
    }

    /// <summary>
    /// where a trailing signed number begins: the last space, when it is followed by '+',
    /// '-' or '−' and then a digit. -1 otherwise
    /// </summary>
    public static int Signed(string line)
    {
        int sep = line.LastIndexOf(' ');
        // There must be a space that is not at index 0, with at least two characters after it, so
        // that a sign and a digit fit.
        if (sep <= 0 || sep + 2 >= line.Length) return -1;
        char c = line[sep + 1];
        if ((c == '-' || c == '−' || c == '+') && char.IsDigit(line[sep + 2])) return sep;
        return -1;
    }

    /// <summary>
    /// the English text for a "$token", or null when the game already runs in English or
    /// the token is unknown
    /// </summary>
    public static string English(string token)
    {
        // Only "$token" strings are looked up. In an English game the shown name already is the
        // English one, so a second copy would add nothing.
        if (string.IsNullOrEmpty(token) || token[0] != '$' || Loc.Game == "English") return null;
        // The table is loaded on first use. If the settings can't be found it stays empty, and
        // every later lookup returns null without trying again.
        if (_en == null) LoadEnglish();
        return _en.TryGetValue(token.Substring(1), out var en) ? en : null;
    }

    // reads the English column out of every localisation CSV the game carries
    private static void LoadEnglish()
    {
        _en = new Dictionary<string, string>(8192);
        // The game's localisation settings are read through reflection. When they can't be read,
        // the empty table is kept.
        var settings = AccessTools.Field(typeof(Localization), "m_localizationSettings")?.GetValue(null) as LocalizationSettings;
        if (settings == null) return;

        var files = settings.Localizations;
        var cells = new List<string>(32);
        for (int f = 0; f < files.Count; f++)
        {
            string csv = files[f] ? files[f].text : null;
            if (string.IsNullOrEmpty(csv)) continue;

            int column = -1;
            bool header = true;
            int i = 0;
            // A small CSV reader: quoted cells may hold commas and newlines, "" inside quotes is
            // one quote, and '\r' is dropped so CRLF files read the same as LF files.
            while (i < csv.Length)
            {
                cells.Clear();
                Sb.Length = 0;
                bool quoted = false;
                for (; i < csv.Length; i++)
                {
                    char ch = csv[i];
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted cell is a literal quote. The second
                        // quote is consumed here so it doesn't close the cell.
                        if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { Sb.Append('"'); i++; }
                        else quoted = !quoted;
                    }
                    else if (ch == ',' && !quoted)
                    {
                        cells.Add(Sb.ToString());
                        Sb.Length = 0;
                    }
                    else
                    {
                        // An unquoted newline ends the row. i moves past it so the next row starts
                        // on the following line.
                        if (ch == '\n' && !quoted) { i++; break; }
                        if (ch != '\r') Sb.Append(ch);
                    }
                }
                cells.Add(Sb.ToString());

                if (header)
                {
                    header = false;
                    for (int c = 0; c < cells.Count; c++)
                        if (cells[c].Trim() == "English") { column = c; break; }
                    // A file with no "English" column is skipped entirely rather than read with a
                    // wrong column.
                    if (column >= 0) continue;
                    break;
                }

                // Skips rows too short to reach the column, rows with an empty key, and "//"
                // comment rows. A later file overwrites an earlier key.
                if (cells.Count > column && cells[0].Length != 0 && !cells[0].StartsWith("//"))
                {
                    string en = cells[column].Trim();
                    if (en.Length > 0) _en[cells[0]] = en;
                }
            }
        }
    }

    /// <summary>
    /// what a search matches against: the shown name, its English name and the prefab name,
    /// lower-cased
    /// </summary>
    public static string SearchText(string localized, string token, string prefab)
    {
        // Writes into the shared builder. Sb must not be in use by a caller while this runs.
        string en = English(token);
        Sb.Length = 0;
        Sb.Append(localized);
        if (en != null) Sb.Append(' ').Append(en);
        if (prefab != null) Sb.Append(' ').Append(prefab);
        return Sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Rebuilds the localised label sets only when the language stamp changes, so a language switch
    /// takes effect without a restart.
    /// </summary>
    private static void Sync()
    {
        string stamp = Loc.Stamp;
        if (stamp == _lang) return;
        _lang = stamp;

        Damage.Clear(); Defense.Clear();
        for (int i = 0; i < DamageKeys.Length; i++) Damage.Add(Localization.instance.Localize(DamageKeys[i]));
        for (int i = 0; i < DefenseKeys.Length; i++) Defense.Add(Localization.instance.Localize(DefenseKeys[i]));
        _adren = Localization.instance.Localize("$item_fulladrenaline");
    }

    public static bool IsAdrenaline(string line, int sep)
    {
        Sync();
        // The text before ": " must equal the adrenaline label exactly in length and content, not
        // merely start with it.
        return sep == _adren.Length && string.CompareOrdinal(line, 0, _adren, 0, sep) == 0;
    }

    public static bool IsDamage(string label) { Sync(); return Damage.Contains(label); }
    public static bool IsDefense(string label) { Sync(); return Defense.Contains(label); }

    /// <summary>
    /// pulls the set block out of the tooltip text and into the set card -- the named set,
    /// its worn count, its pieces and which bonus is in force. Epic Loot's
    /// "$mod_epicloot_set" block is read as it is written; the game's own set-effect block
    /// is read up to the adrenaline line or the next blank. returns the text without it
    /// </summary>
    public static string CutSet(string text, SetInfo set, ItemDrop.ItemData item)
    {
        var loc = Localization.instance;

        // The set id is only overwritten when the item has a set name. Otherwise the id from an
        // earlier read stays.
        if (item != null && !string.IsNullOrEmpty(item.m_shared.m_setName))
            set.Id = item.m_shared.m_setName;

        int open = text.IndexOf("$mod_epicloot_set: ", StringComparison.Ordinal);
        if (open >= 0)
        {
            // The cut starts at the newline before the block, so the block's leading line break is
            // removed along with it.
            int start = text.LastIndexOf('\n', open);
            if (start < 0) start = 0;
            // The Epic Loot block runs to the next blank line, or to the end of the text.
            int end = text.IndexOf("\n\n", open, StringComparison.Ordinal);
            if (end < 0) end = text.Length;

            var lines = loc.Localize(text.Substring(start, end - start)).Split(NewLine);
            bool head = true;
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string s = Tags.Replace(raw, "").Trim();
                if (s.Length == 0) continue;

                if (head)
                {
                    head = false;
                    int c = s.IndexOf(": ", StringComparison.Ordinal);
                    string name = (c >= 0 ? s.Substring(c + 2) : s).TrimEnd(':').Trim();

                    // The title ends in " (have/size)", e.g. "Troll (2/4)" gives Have 2 and Size
                    // 4. A count that won't parse leaves 0.
                    int open2 = name.LastIndexOf(" (", StringComparison.Ordinal);
                    if (open2 > 0)
                    {
                        string count = name.Substring(open2 + 2).TrimEnd(')');
                        int slash = count.IndexOf('/');
                        if (slash > 0)
                        {
                            int.TryParse(count.Substring(0, slash), out set.Have);
                            int.TryParse(count.Substring(slash + 1), out set.Size);
                        }
                        name = name.Substring(0, open2);
                    }
                    set.Name = name;
                    continue;
                }

                string col = ColorOf(raw);
                int chev = s.IndexOf('‣');
                // A bonus row is "(n) ‣ effect". The count is only taken when ')' falls before the
                // chevron, and a row drawn in the grey "#808080ff" is not in force.
                if (s[0] == '(' && chev > 0)
                {
                    int close = s.IndexOf(')');
                    set.BonusN.Add(close > 1 && close < chev ? s.Substring(1, close - 1) : null);
                    set.Bonus.Add(s.Substring(chev + 1).Trim());
                    set.BonusOn.Add(col != null && col != "#808080ff");
                }
                else
                    AddPiece(set, s, col == "white"); // un-worn pieces are drawn grey, worn pieces white
            }

            Expand(set, item);
            return text.Remove(start, end - start);
        }

        // the game's own block: when a set piece is hovered, it appends the whole
        // completion-bonus table inside that item's own tooltip
        int so = text.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
        if (so < 0) return text;

        // The header line ends at the next newline. The bonus rows start after it.
        int nl = text.IndexOf('\n', so + 2);
        if (nl < 0) nl = text.Length;

        // the bonus lines run until the adrenaline line the game appends after them
        int te = text.IndexOf("\n$item_fulladrenaline", nl, StringComparison.Ordinal);
        // an item with an appended tooltip ends the block at the next blank line
        if (item != null && item.m_shared.m_appendToolTip) { int e = text.IndexOf("\n\n", nl, StringComparison.Ordinal); if (te < 0 || (e >= 0 && e < te)) te = e; }
        // Without an end marker, the block is taken to run to the end of the text.
        if (te < 0) te = text.Length;                // ...and to the text's end when there's none

        // the set's name follows the "):" of the header line
        var title = Tags.Replace(loc.Localize(text.Substring(so + 2, nl - so - 2)), "").Trim();
        int cut = title.IndexOf("):", StringComparison.Ordinal);
        set.Name = cut >= 0 ? title.Substring(cut + 2).Trim() : title;

        if (item != null)
        {
            set.Size = item.m_shared.m_setSize;
            set.Have = Equipped(item.m_shared.m_setName);
        }

        // The bonus counts as in force only when the set's size is known and every piece of it is
        // worn.
        bool onStat = set.Size > 0 && set.Have >= set.Size;
        string setId = set.Id;

        // list every member of the set, worn ones told apart from missing ones
        var pieces = setId != null ? PiecesOf(setId) : null;
        if (pieces != null)
            for (int i = 0; i < pieces.Count; i++)
                AddPiece(set, Loc.Item(pieces[i]), Worn(pieces[i]));

        if (nl < te)
        {
            var eff = loc.Localize(text.Substring(nl + 1, te - nl - 1)).Split(NewLine);
            bool first = true;
            for (int i = 0; i < eff.Length; i++)
            {
                string e = Tags.Replace(eff[i], "").Trim();
                if (e.Length == 0) continue;

                // the piece count only belongs on the first row of the bonus
                set.BonusN.Add(first && set.Size > 0 ? set.Size.ToString() : null);
                set.Bonus.Add(e);
                set.BonusOn.Add(onStat);
                first = false;
            }
        }

        // Cuts from the blank line before the header, so no empty gap is left where the block was.
        return text.Remove(so, te - so);
    }

    /// <summary>
    /// everything under the title, pulled apart rather than handed over as one block.
    /// damage lands in the damage list; the other stats, adrenaline rows included, in the
    /// other list; short loose lines become notes and long ones the extra text
    /// </summary>
    public static void Parse(string text, List<Stat> damage, List<Stat> other,
                             List<string> notes, out string extra, SetInfo set = null, ItemDrop.ItemData item = null)
    {
        Sync();
        // Without a caller's set, the shared Scratch one is used. It is cleared every call, so its
        // contents last only until the next Parse.
        set ??= Scratch;
        set.Clear();
        // The set block is cut out before the lines are split, so set rows never reach the stat
        // lists.
        text = CutSet(text, set, item);
        damage.Clear(); other.Clear(); notes.Clear(); extra = null;

        var lines = Localization.instance.Localize(text).Split(NewLine);
        bool adren = false;                     // adrenaline rush: everything below it belongs to it

        int top = 0;
        // a runeforged item opens with a header line; skip it and the blank lines after it
        if (Runeforging.On && lines.Length > 1 && Runeforging.IsHeader(Tags.Replace(lines[0], "").Trim()))
        {
            top = 1;
            while (top < lines.Length - 1 && Tags.Replace(lines[top], "").Trim().Length == 0) top++;
        }
        // whatever stands above the item's description in the first lines is kept as notes,
        // and the description line becomes the top
        var desc = item != null ? Tags.Replace(Localization.instance.Localize(item.m_shared.m_description), "").Trim() : null;
        if (!string.IsNullOrEmpty(desc) && lines.Length > top + 1)
        {
            // Only the first four lines from the top are searched for the description. Anything
            // above it becomes notes, or extra text when longer than NoteWidth.
            int last = Mathf.Min(lines.Length, top + 4);
            for (int i = top; i < last; i++)
            {
                string s = Tags.Replace(lines[i], "").Trim();
                if (s.Length == 0 || !desc.Contains(s)) continue;
                for (int j = top; j < i; j++)
                {
                    string t = Tags.Replace(lines[j], "").Trim().Trim('[', ']', ' ');
                    if (t.Length == 0) continue;
                    if (t.Length <= NoteWidth) notes.Add(t); else extra = extra == null ? t : extra + "\n" + t;
                }
                top = i;
                break;
            }
        }

        // The line at the top is remembered so that a repeat of it later is not taken for a stat.
        string material = lines.Length > top ? Tags.Replace(lines[top], "").Trim() : null;
        string named = item != null ? Loc.Item(item.m_shared.m_name) : null;
        // a line equal to the attack status effect's name heads that effect's rows; the
        // "chance to apply" row already collected is moved under it
        string adrenName = item != null && item.m_shared.m_attackStatusEffect != null ? Tags.Replace(Localization.instance.Localize(item.m_shared.m_attackStatusEffect.m_name), "").Trim() : null;
        bool adrenSeen = false;

        for (int i = top + 1; i < lines.Length; i++)
        {
            string s = Ves.StripStatus(lines[i]);
            string clean = Tags.Replace(s, "").Trim();
            if (clean.Length == 0) continue;
            if (Ves.IsStatus(clean)) continue;              // status effect's own tooltip -- carries the real values
            if (clean == material) continue;                // the top line is not a stat
            if (clean == named) continue;                   // the item's own name is already the title
            // a long line that the description already holds is not repeated
            if (desc != null && clean.Length > 20 && desc.Contains(clean)) continue;

            // The first line matching the attack effect's name becomes a head row. The most recent
            // "chance to apply" row already collected is pulled out and placed beneath it as a sub
            // row.
            if (!adrenSeen && !adren && adrenName != null && adrenName.Length > 0 && clean == adrenName) { adrenSeen = true; adren = true; Stat hit = new(); bool hasHit = false; string chanceK = Tags.Replace(Localization.instance.Localize("$item_chancetoapplyse"), "").Trim().TrimEnd(':').Trim(); for (int k = other.Count - 1; k >= 0; k--) { if (other[k].Label.TrimEnd(':').Trim() == chanceK) { hit = other[k]; hasHit = true; other.RemoveAt(k); break; } } other.Add(new Stat { Label = clean, Value = "", Head = true }); if (hasHit) { hit.Sub = true; other.Add(hit); } continue; }

            int sep = clean.IndexOf(": ", StringComparison.Ordinal);
            // the adrenaline line becomes a Head row, and whatever follows its label is read on
            if (!adren && sep > 0 && IsAdrenaline(clean, sep))
            {
                adren = true;
                other.Add(new Stat { Label = clean.Substring(0, sep), Value = "", Head = true });
                clean = clean.Substring(sep + 2).Trim();
                if (clean.Length == 0) continue;
                sep = clean.IndexOf(": ", StringComparison.Ordinal);
            }

            // Below the adrenaline head, a line without ": " is a rush row. Its trailing signed
            // number, if present, becomes the value.
            if (adren && sep <= 0)
            {
                // what's still below is the rush bonus itself, its numbers bare
                int bare = Signed(clean);
                other.Add(bare > 0
                    ? new Stat { Label = clean.Substring(0, bare), Value = clean.Substring(bare + 1), Sub = true }
                    : new Stat { Label = clean, Value = "", Sub = true });
                continue;
            }
            if (sep <= 0)
            {
                if (clean.Length <= NoteWidth) notes.Add(clean);
                else extra = extra == null ? clean : extra + "\n" + clean;
                continue;
            }

            var stat = new Stat { Label = clean.Substring(0, sep) };
            string value = clean.Substring(sep + 2).Trim();
            // A trailing " (…)" is split off into the small text, e.g. "30 (+5)" gives the value
            // "30" and the small text "(+5)".
            int span = value.IndexOf(" (", StringComparison.Ordinal);
            if (span > 0) { stat.Small = value.Substring(span + 1); value = value.Substring(0, span); }
            stat.Value = value;
            stat.Sub = adren;
            // The three food colours map to FoodTint slots 1 to 3. A line in any other colour gets
            // no tint.
            stat.Tint = s.IndexOf("#ff8080ff", StringComparison.Ordinal) >= 0 ? Slots.FoodTint[1]
                      : s.IndexOf("#ffff80ff", StringComparison.Ordinal) >= 0 ? Slots.FoodTint[2]
                      : s.IndexOf("#9090ffff", StringComparison.Ordinal) >= 0 ? Slots.FoodTint[3] : null;
            // once the rush is on, every line below it is rush multipliers, not base damage
            (!adren && Damage.Contains(stat.Label) ? damage : other).Add(stat);
        }
    }

    public static bool Known(Player player, Recipe recipe)
    {
        return KnownRecipes(player).Contains(recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// what a station can do for the recipes in the database: 1 = repair, 2 = upgrade.
    /// no station, or the upgrader, can do both
    /// </summary>
    public static int StationCaps(CraftingStation st)
    {
        // 3 means both repair and upgrade. It is returned when there is no station or no database,
        // so nothing gets hidden, and that answer is not cached.
        if (!st) return 3;
        if (st.m_upgrader) return 3;
        if (Caps.TryGetValue(st.m_name, out int caps)) return caps;

        var db = ObjectDB.instance;
        if (!db) return 3;

        caps = 0;
        var recipes = db.m_recipes;
        for (int i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            if (!r || !r.m_item) continue;
            var s = r.m_item.m_itemData.m_shared;
            bool crafts = r.m_craftingStation && r.m_craftingStation.m_name == st.m_name;
            // A station repairs an item if it crafts that item or is named as its repair station,
            // but only when the item can be repaired and wears down.
            if (s.m_canBeReparied && s.m_useDurability &&
                (crafts || (r.m_repairStation && r.m_repairStation.m_name == st.m_name)))
                caps |= 1;
            if (s.m_maxQuality > 1)
            {
                // The station needed at quality 2 is the one that upgrades the item.
                var up = r.GetRequiredStation(2);
                if (up && up.m_name == st.m_name) caps |= 2;
            }
            // Once both bits are set, no later recipe can add anything.
            if (caps == 3) break;
        }
        // Cached by station name for the session, so a recipe added later is not seen.
        Caps[st.m_name] = caps;
        return caps;
    }

    public static bool ForStation(Recipe r, CraftingStation st, int q)
    {
        // An upgrader lists every recipe, whatever station it needs.
        if (st && st.m_upgrader) return true;
        var need = r.GetRequiredStation(q);
        if (need) return st && need.m_name == st.m_name;
        // A recipe that needs no station shows with no station at all, or at a station that allows
        // basic recipes.
        return !st || st.m_showBasicRecipies;
    }

    /// <summary>
    /// the enabled recipes for this station that are not among the known ones, one per item,
    /// leaving out items of DLC that isn't installed
    /// </summary>
    public static void Undiscovered(Player player, List<Recipe> known, List<Recipe> outList, CraftingStation station)
    {
        outList.Clear();
        Seen.Clear();
        // Known items go in first, so only recipes for items not yet known survive. Adding each
        // new name also keeps a later recipe for the same item out.
        for (int i = 0; i < known.Count; i++)
            Seen.Add(known[i].m_item.m_itemData.m_shared.m_name);

        var db = ObjectDB.instance;
        if (!db) return;

        var recipes = db.m_recipes;
        for (int i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            if (!r.m_enabled || !r.m_item || r.m_noCraftOnlyUpgrade) continue;
            string name = r.m_item.m_itemData.m_shared.m_name;
            if (Seen.Contains(name) || !ForStation(r, station, 1)) continue;
            string dlc = r.m_item.m_itemData.m_shared.m_dlc;
            // An item from a DLC that isn't installed is left out. An empty DLC name means the
            // base game.
            if (dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(dlc)) continue;
            Seen.Add(name);
            outList.Add(r);
        }
    }

    public static string MissingMaterials(Player player, Recipe recipe)
    {
        Tmp.Clear();
        foreach (var req in recipe.m_resources)
        {
            // Skips a requirement with no item or a zero amount, so a placeholder never counts as
            // missing.
            if (!req.m_resItem || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (!player.IsMaterialKnown(name)) Tmp.Add(Localization.instance.Localize(name));
        }
        return Tmp.Count != 0 ? string.Join(", ", Tmp) : null;
    }

    /// <summary>
    /// the highest level a station can reach: 1 plus every extension prefab built for it,
    /// never below its current level
    /// </summary>
    public static int MaxLevel(CraftingStation station)
    {
        string name = station.m_name;
        // The cached count is never reported below the station's current level, so an odd build
        // doesn't read "3/2".
        if (MaxLevels.TryGetValue(name, out int max)) return Mathf.Max(max, station.GetLevel(true));

        var exts = new List<string>();
        var scene = ZNetScene.instance;
        // Without a scene the count is 1 and this is cached, so it stays 1 for the session.
        if (scene)
        {
            var prefabs = scene.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                var ext = prefabs[i].GetComponent<StationExtension>();
                if (!ext || !ext.m_craftingStation || ext.m_craftingStation.m_name != name) continue;
                // The extension's own Piece is preferred and its component is the fallback. The
                // prefab name is used when it has neither.
                var piece = ExtPiece(ext) ?? ext.GetComponent<Piece>();
                string id = piece ? piece.m_name : prefabs[i].name;
                if (!exts.Contains(id)) exts.Add(id);
            }
        }

        max = 1 + exts.Count;
        MaxLevels[name] = max;
        ExtNames[name] = exts;
        return Mathf.Max(max, station.GetLevel(true));
    }

    public static string AttachedNames(CraftingStation station)
    {
        var attached = Attached(station);
        Tmp.Clear();
        for (int i = 0; i < attached.Count; i++)
        {
            var ext = attached[i];
            if (!ext) continue;
            var piece = ExtPiece(ext) ?? ext.GetComponent<Piece>();
            string name = Localization.instance.Localize(piece ? piece.m_name : ext.name);
            if (!Tmp.Contains(name)) Tmp.Add(name);
        }
        return Tmp.Count != 0 ? string.Join(", ", Tmp) : null;
    }

    public static string MissingExtensions(CraftingStation station)
    {
        // Fills ExtNames when it hasn't been scanned yet. Attached extensions are compared by
        // their Piece name, so one of the same type anywhere counts as present.
        MaxLevel(station);
        if (!ExtNames.TryGetValue(station.m_name, out var names)) return null;

        var attached = Attached(station);
        Tmp.Clear();
        for (int i = 0; i < names.Count; i++)
        {
            bool found = false;
            for (int j = 0; j < attached.Count; j++)
            {
                var ext = attached[j];
                if (!ext) continue;
                var piece = ExtPiece(ext) ?? ext.GetComponent<Piece>();
                if (piece && piece.m_name == names[i]) { found = true; break; }
            }
            if (!found) Tmp.Add(Localization.instance.Localize(names[i]));
        }
        return Tmp.Count != 0 ? string.Join(", ", Tmp) : null;
    }
}
