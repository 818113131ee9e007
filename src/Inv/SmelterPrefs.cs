/*
 * Stores per-smelter input preferences: an order of input item names, which ones are enabled, and
 * keep/cap/stop numbers per item. The preferences live as one string on the smelter's ZDO. When
 * the smelter has no valid ZDO or no saved string, they come from a config string keyed by prefab
 * name. Of picks which source applies and returns a parsed, cached SmelterPref that callers only
 * read. Set and SetRule copy it through Edit, change the copy and write it back through Store,
 * with Parse and Write converting between string and object.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LanlaNia.Inv;

/// <summary>
/// Per-item limits; a value of zero or less counts as unset, and Write leaves it out.
/// </summary>
public struct SmelterRule {
    public int Keep;
    public int Cap;
    public int Stop;
    /// <summary>
    /// A rule with no positive field counts as absent and is not stored.
    /// </summary>
    public bool Any => Keep > 0 || Cap > 0 || Stop > 0;
}

public sealed class SmelterPref {
    /// <summary>
    /// Item names in display order; Write emits only names in this list, so names in On and Rules
    /// must appear here too.
    /// </summary>
    public readonly List<string> Order = new(8);
    public readonly HashSet<string> On = new();
    public readonly Dictionary<string, SmelterRule> Rules = new(4);
}

public static class SmelterPrefs {
    // comma list of item prefab names, "+" prefix = enabled, "|k%d|c%d|s%d" = keep/cap/stop
    // rule suffix, stored as one ZDO string
    private const string ZdoKey = "talmevik_smelter";

    private static readonly Dictionary<string, SmelterPref> Legacy = new(8);
    private static readonly Dictionary<string, SmelterPref> Parsed = new(8);
    /// <summary>
    /// Shared empty result for smelters with nothing saved; like Parse results, it must not be
    /// changed.
    /// </summary>
    private static readonly SmelterPref None = new();
    /// <summary>
    /// Last config string that LoadLegacy parsed or SaveLegacy wrote, used to skip reparsing.
    /// </summary>
    private static string _raw;

    private static SmelterPref Parse(string raw) {
        // Results are cached by raw string, so smelters with equal strings share one object.
        if (Parsed.TryGetValue(raw, out var hit)) return hit;
        var p = new SmelterPref();
        foreach (var part in raw.Split(',')) {
            var n = part;
            if (n.Length == 0) continue;
            // Example: "+copper|k5|c10" yields the name copper, enabled, with Keep 5, Cap 10 and
            // Stop 0.
            var on = n[0] == '+';
            if (on) n = n.Substring(1);
            var bars = n.Split('|');
            var rule = default(SmelterRule);
            n = bars[0];
            for (int i = 1; i < bars.Length; i++) {
                // Parts shorter than two characters, parts with a non-numeric value and parts with
                // an unknown letter are skipped.
                if (bars[i].Length < 2 || !int.TryParse(bars[i].Substring(1), out var v)) continue;
                if (bars[i][0] == 'k') rule.Keep = v;
                else if (bars[i][0] == 'c') rule.Cap = v;
                else if (bars[i][0] == 's') rule.Stop = v;
            }
            // An entry whose name is empty after stripping is dropped together with its rule.
            if (n.Length == 0) continue;
            if (on) p.On.Add(n);
            if (rule.Any) p.Rules[n] = rule;
            p.Order.Add(n);
        }
        // The cache is emptied once it holds more than 256 entries, which bounds its size.
        if (Parsed.Count > 256) Parsed.Clear();
        return Parsed[raw] = p; // shared, callers must not mutate
    }

    /// <summary>
    /// Inverse of Parse for names in Order; a rule field is written only when it is positive.
    /// </summary>
    private static string Write(SmelterPref p) {
        var sb = new StringBuilder(64);
        for (int i = 0; i < p.Order.Count; i++) {
            var n = p.Order[i];
            if (i > 0) sb.Append(',');
            if (p.On.Contains(n)) sb.Append('+');
            sb.Append(n);
            if (p.Rules.TryGetValue(n, out var r)) {
                if (r.Keep > 0) sb.Append("|k").Append(r.Keep);
                if (r.Cap > 0) sb.Append("|c").Append(r.Cap);
                if (r.Stop > 0) sb.Append("|s").Append(r.Stop);
            }
        }
        return sb.ToString();
    }

    // fallback kept in Plugin.SmelterOrder (same format, key-prefixed) for smelters without a saved ZDO list
    private static void LoadLegacy() {
        // The config holds "key:list" entries separated by ';', with each list in Parse's format
        // and without the '=' prefix.
        var raw = Plugin.SmelterOrder.Value ?? "";
        if (raw == _raw) return;
        _raw = raw;
        Legacy.Clear();
        foreach (var entry in raw.Split(';')) {
            // Entries with no colon, or with a colon at the start (an empty key), are ignored.
            int c = entry.IndexOf(':');
            if (c > 0) Legacy[entry.Substring(0, c)] = Parse(entry.Substring(c + 1));
        }
    }

    private static void SaveLegacy() {
        var sb = new StringBuilder(128);
        foreach (var kv in Legacy) {
            // Smelters with an empty order are left out of the config.
            if (kv.Value.Order.Count == 0) continue;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(kv.Key).Append(':').Append(Write(kv.Value));
        }
        // Setting _raw to the written string means the next LoadLegacy sees no change and keeps
        // the in-memory Legacy map.
        _raw = sb.ToString();
        Plugin.SmelterOrder.Value = _raw;
    }

    /// <summary>
    /// The prefab name is the config key, so every smelter of one prefab shares one fallback list.
    /// </summary>
    public static string KeyOf(Component s) => Utils.GetPrefabName(s.gameObject);

    private static ZDO ZdoOf(Component s) {
        var zn = s.GetComponentInParent<ZNetView>();
        // Returns null when no ZNetView is found or it is not valid; callers then use the config
        // fallback.
        if (!zn || !zn.IsValid()) return null;
        return zn.GetZDO();
    }

    public static SmelterPref Of(Component s) {
        LoadLegacy();
        var raw = ZdoOf(s)?.GetString(ZdoKey, "") ?? "";
        // Any non-empty ZDO string, even "=" alone, wins over the config fallback, so a list saved
        // empty stays empty.
        if (raw.Length > 0) return Parse(raw.Substring(1)); // '=' prefix marks a saved list
        // Otherwise the prefab's config entry is used, or the shared empty None.
        return Legacy.TryGetValue(KeyOf(s), out var v) ? v : None;
    }

    /// <summary>
    /// Example: a saved order of [tin, copper] with conversions copper, iron, tin gives tin,
    /// copper, iron; saved names matching no conversion input are left out.
    /// </summary>
    public static void Ordered(Smelter s, List<string> into) {
        into.Clear();
        var order = Of(s).Order;
        for (int i = 0; i < order.Count; i++)
            for (int j = 0; j < s.m_conversion.Count; j++) {
                var from = s.m_conversion[j].m_from;
                // Matches on the input's GameObject name; the Contains check keeps a name listed
                // twice in the order from being added twice.
                if (from && from.gameObject.name == order[i] && !into.Contains(order[i])) {
                    into.Add(order[i]);
                    break;
                }
            }
        // Inputs missing from the saved order follow in conversion-list order.
        for (int j = 0; j < s.m_conversion.Count; j++) {
            var from = s.m_conversion[j].m_from;
            if (from && !into.Contains(from.gameObject.name)) into.Add(from.gameObject.name);
        }
    }

    public static bool Enabled(Component s, string item) => Of(s).On.Contains(item);
    public static bool Any(Component s) => Of(s).On.Count > 0;
    /// <summary>
    /// A missing rule comes back as default, with all fields zero, so its Any is false.
    /// </summary>
    public static SmelterRule RuleOf(Component s, string item) => Of(s).Rules.TryGetValue(item, out var r) ? r : default;

    /// <summary>
    /// The caller's order comes first, without duplicates. Enabled and ruled names from the current
    /// pref are kept and appended when the order omits them, so a partial order loses no toggles or
    /// rules. Names found only in the old Order are dropped.
    /// </summary>
    private static SmelterPref Edit(Component s, List<string> order) {
        var cur = Of(s); // shared: copy before editing
        var p = new SmelterPref();
        for (int i = 0; i < order.Count; i++) if (!p.Order.Contains(order[i])) p.Order.Add(order[i]);
        foreach (var n in cur.On) { p.On.Add(n); if (!p.Order.Contains(n)) p.Order.Add(n); }
        foreach (var kv in cur.Rules) { p.Rules[kv.Key] = kv.Value; if (!p.Order.Contains(kv.Key)) p.Order.Add(kv.Key); }
        return p;
    }

    // claim the ZDO once, add "=" to say an empty list is saved
    private static void Store(Component s, SmelterPref p) {
        var zdo = ZdoOf(s);
        if (zdo == null) { // no ZDO: keep local
            Legacy[KeyOf(s)] = p;
            SaveLegacy();
            return;
        }
        // Ownership is taken before writing when another peer holds the ZDO.
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(ZdoKey, "=" + Write(p));
    }

    public static void Set(Component s, List<string> order, string toggle) {
        var p = Edit(s, order);
        // If Remove succeeds the item was on and is now off; otherwise it is turned on and added
        // to the order. A null toggle only saves the new order.
        if (toggle != null && !p.On.Remove(toggle)) { p.On.Add(toggle); if (!p.Order.Contains(toggle)) p.Order.Add(toggle); }
        Store(s, p);
    }

    public static void SetRule(Component s, List<string> order, string item, SmelterRule rule) {
        var p = Edit(s, order);
        // A rule with nothing set deletes the item's rule instead of storing zeros.
        if (rule.Any) p.Rules[item] = rule;
        else p.Rules.Remove(item);
        // The item joins the order so that Write will emit its rule.
        if (!p.Order.Contains(item)) p.Order.Add(item);
        Store(s, p);
    }
}
