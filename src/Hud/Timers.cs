/*
 * Decorates the game's hover prompt. It appends the remaining time and a colored percentage for
 * growing plants, picked pickables, fermenters, cooking stations, smelters, sap collectors and
 * beehives, plus a target-health row. Portals get a rewritten head and a connection-status row
 * instead. Decorate caches its result per hover object, source string and whole second. Build has
 * Extra and Health append rows to the shared builder Sb, copies them into Own, then reuses Sb to
 * join the prompt and those rows. Private game members are reached through AccessTools delegates
 * and field refs that are created once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using LanlaNia.Mods;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Hud
{
    // Appends each producer's exact remaining time and a colored percentage.
    public static class Timers
    {
        private static readonly Func<Plant, float> GrowTime = AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
        private static readonly Func<Plant, double> Planted = AccessTools.MethodDelegate<Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));
        private static readonly FieldInfo PlantStatus = AccessTools.Field(typeof(Plant), "m_status");
        private static readonly Func<Beehive, bool> HiveBiome = AccessTools.MethodDelegate<Func<Beehive, bool>>(AccessTools.Method(typeof(Beehive), "CheckBiome"));
        private static readonly Func<Beehive, bool> HiveSpace = AccessTools.MethodDelegate<Func<Beehive, bool>>(AccessTools.Method(typeof(Beehive), "HaveFreeSpace"));
        /// <summary>
        /// A FieldRef reads the private field directly, with no boxing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> Picked = AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> SapRoot = AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");
        /// <summary>
        /// Shared scratch buffer that every user resets first. Tidy returns its string before Build
        /// clears Sb again, so their uses do not overlap.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(256);

        /// <summary>
        /// Last hover object, source text, result and whole-second stamp, checked together in
        /// Decorate.
        /// </summary>
        private static GameObject _obj;
        private static string _src;
        private static string _out;
        private static int _stamp = -1;
        /// <summary>
        /// With the Brace look, the format is used as is. Otherwise it finds the "{a} ({b})" pair,
        /// writes the chosen text into args[a] and collapses the pair to "{a}". Example: "Left {0}
        /// ({1})" with the Percent look becomes "Left {0}" with args[0] holding the percentage,
        /// while the combined look puts "pct (time)" there. args is changed in place.
        /// </summary>
        private static string Fmt(string format, params object[] args)
        {
            // reformat the locked stock "{0} ({1})" brace, by pattern not by language — so any locale (or a mod override) stays right
            Plugin.TimerLook look = Plugin.TimerStyle.Value;
            if (look == Plugin.TimerLook.Brace) return string.Format(format, args);
            if (!Pairs.TryGetValue(format, out Match m)) { Pairs[format] = m = PairRx.Match(format); }   // allocation-free cache
            // Failed matches are cached too, so the cached Match is checked before use.
            if (!m.Success) return string.Format(format, args);
            // The pattern captures single digits, so one char minus '0' is the argument index.
            int timeIdx = m.Groups[1].Value[0] - '0', pctIdx = m.Groups[2].Value[0] - '0';
            string time = Convert.ToString(args[timeIdx]), pct = Convert.ToString(args[pctIdx]);
            args[timeIdx] = look == Plugin.TimerLook.Time ? time : look == Plugin.TimerLook.Percent ? pct : pct + " (" + time + ")";
            string format2 = format.Replace(m.Value, "{" + timeIdx + "}");   // keep the stock line's semantic order
            return string.Format(format2, args);
        }

        /// <summary>
        /// Rounds up to whole seconds and clamps negatives to 0; hours are not folded into days.
        /// Example: 3725.2 becomes 3726, which prints as 1h 2m 6s.
        /// </summary>
        private static string Time(double s)
        {
            if (s < 0) s = 0;
            long t = (long)Math.Ceiling(s), h = t / 3600, m = t / 60 % 60, sec = t % 60;
            if (h > 0) return h + U(Loc.UnitH) + " " + m + U(Loc.UnitM) + " " + sec + U(Loc.UnitS);
            if (m > 0) return m + U(Loc.UnitM) + " " + sec + U(Loc.UnitS);
            return sec + U(Loc.UnitS);
        }

        /// <summary>
        /// The non-breaking space keeps the number and its unit on one line.
        /// </summary>
        private static string U(string unit) { return "\u00A0<size=84%><color=#A99C86>" + unit + "</color></size>"; }

        /// <summary>
        /// Clamps to [0, 1] and uses the invariant culture so the decimal point is always '.'.
        /// Example: 0.12345 gives "12.35%".
        /// </summary>
        private static string Pct(double f) { return (Math.Max(0.0, Math.Min(1.0, f)) * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%"; }

        /// <summary>
        /// The color comes from the progress fraction, so callers pass the same fraction they
        /// display.
        /// </summary>
        private static string Val(string s, double f) { return "<color=#" + Palette.ProgressHex((float)f) + ">" + s + "</color>"; }

        // A body line without a bracket that reads like a timer is another mod's echo of our merged line.
        private static bool Foreign(string line)
        {
            // A line with this marker string counts as already merged.
            if (line.IndexOf("peGrowthTimeHoverPrefix", StringComparison.Ordinal) >= 0) return true;   // already merged
            // Markup is stripped first so color tags cannot split digits from units; lines holding
            // a '[' are always kept.
            string plain = Tags.Replace(line, "");
            return plain.IndexOf('[') < 0 && TimerLike.IsMatch(plain);
        }

        /// <summary>
        /// Returns the text unchanged when the plugin is inactive, there is no player, policy
        /// forbids timers, or nothing is hovered.
        /// </summary>
        public static string Decorate(string text, Player player)
        {
            if (!Plugin.Active || !player || !Net.Policy.CanHoverTimers) return text;
            GameObject hover = player.GetHoverObject();
            if (!hover) return text;
            int stamp = (int)UnityEngine.Time.time;
            // The cache test uses reference equality on text, so a new string with the same
            // content is decorated again; the stamp also forces a refresh each second.
            if (ReferenceEquals(hover, _obj) && ReferenceEquals(text, _src) && stamp == _stamp) return _out;
            _obj = hover; _src = text; _stamp = stamp;

            _out = text;
            // An empty prompt is handled only for picked pickables, using their hover name as the
            // head.
            if (string.IsNullOrEmpty(text))
            {
                if (!PlantTimers.Ours) return _out;             // another mod's pickable timer already owns this prompt
                // a hand-pickable (berry bush, root, mushroom): show how long until it grows back
                Pickable p = hover.GetComponentInParent<Pickable>();
                if (!p || !Picked(p) || p.m_respawnTimeMinutes <= 0f) return _out;
                string name = Localization.instance.Localize(p.GetHoverName());
                if (string.IsNullOrEmpty(name)) return _out;
                _out = Build(name, hover);
                return _out;
            }
            // Portals take precedence and never reach Build.
            TeleportWorld portal = hover.GetComponentInParent<TeleportWorld>();
            if (portal) { _out = Portal(text, portal); return _out; }
            _out = Build(text, hover);
            return _out;
        }

        /// <summary>
        /// The head must start with the localized piece name and contain "tag:". The name is taken
        /// after that colon, up to the last '['. Any other head leaves the text unchanged. Lines
        /// after the head are kept below the new status row.
        /// </summary>
        private static string Portal(string text, TeleportWorld portal)
        {
            // "Portal: <name> [<netname>]" → "<piece name>" + a colored connection-status row
            Localization loc = Localization.instance; string piece = loc.Localize("$piece_portal"), tag = loc.Localize("$piece_portal_tag");
            string[] lines = text.Split('\n');
            string head = lines[0];
            int at = head.IndexOf(tag + ":", StringComparison.Ordinal);
            if (at < 0 || !head.StartsWith(piece, StringComparison.Ordinal)) return text;
            string portalName = head.Substring(at + tag.Length + 1);
            int bracket = portalName.LastIndexOf('[');
            if (bracket >= 0) portalName = portalName.Substring(0, bracket);
            Piece p = portal.GetComponent<Piece>();
            // The piece's own name, when set, replaces the generic portal name.
            if (p && !string.IsNullOrEmpty(p.m_name)) piece = loc.Localize(p.m_name);
            bool on = HaveTarget(portal);
            Sb.Length = 0;
            Sb.Append(piece).Append('\n').Append(tag).Append(": ").Append(portalName.Trim())
                .Append("\n<color=#").Append(ColorUtility.ToHtmlStringRGB(on ? Palette.Gold : Palette.Blood)).Append('>')
                .Append(loc.Localize(on ? "$piece_portal_connected" : "$piece_portal_unconnected")).Append("</color>");
            for (int i = 1; i < lines.Length; i++) Sb.Append('\n').Append(lines[i]);
            return Sb.ToString();
        }

        /// <summary>
        /// Example: "Vat (A, B)\nrest" becomes "Vat\nA\nB\nrest". A head whose " (" sits at index
        /// 0, or that does not end in ')', is left unchanged.
        /// </summary>
        private static string Tidy(string text)
        {
            // the head line's parenthesized list becomes one prompt line per entry
            int nl = text.IndexOf('\n');
            string head = nl < 0 ? text : text.Substring(0, nl);
            int open = head.IndexOf(" (", StringComparison.Ordinal);
            // The length below drops both " (" and the closing ')'.
            if (open <= 0 || !head.TrimEnd().EndsWith(")", StringComparison.Ordinal)) return text;
            string names = head.Substring(open + 2, head.TrimEnd().Length - open - 3).Trim();
            Sb.Length = 0;
            Sb.Append(head.Substring(0, open).Trim());
            string[] parts = names.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) Sb.Append('\n').Append(parts[i].Trim());
            if (nl >= 0) Sb.Append(text.Substring(nl));
            return Sb.ToString();
        }

        /// <summary>
        /// Fermenter prompts are tidied first. Plants and pickables get nothing added, not even
        /// health, when plant timers are not owned here.
        /// </summary>
        private static string Build(string text, GameObject obj)
        {
            if (obj.GetComponentInParent<Fermenter>()) text = Tidy(text);
            Plant plant = obj.GetComponentInParent<Plant>();
            Pickable pick = plant ? null : obj.GetComponentInParent<Pickable>();
            if (plant || pick) { if (!PlantTimers.Ours) return text; }
            Sb.Length = 0;
            try { Extra(obj, plant, pick); Health(obj); }
            catch (Exception e) { Sb.Length = 0; if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("[diag] hover timer: " + e); }
            if (Sb.Length == 0) return text;
            // our lines go after the producer's prompt; for plants and pickables, body lines that look like
            // another mod's timer are dropped.
            Own.Length = 0; Own.Append(Sb);
            Sb.Length = 0;
            if (plant || pick)
            {
                string[] lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    // The head line (i == 0) is never dropped.
                    if (i > 0 && Foreign(lines[i])) continue;
                    if (Sb.Length > 0) Sb.Append('\n');
                    Sb.Append(lines[i]);
                }
            }
            else Sb.Append(text);
            Sb.Append(Own);
            return Sb.ToString();
        }

        /// <summary>
        /// Null when there is no valid network view, which makes every producer branch return
        /// without a row.
        /// </summary>
        private static ZDO Zdo(Component c) { ZNetView v = c ? c.GetComponentInParent<ZNetView>() : null; return v && v.IsValid() ? v.GetZDO() : null; }

        private static void Health(GameObject obj)
        {
            if (!Net.Policy.TargetHealth) return;
            Component view = TargetHpView.Find(obj);
            // If the reader fails, no health row is added.
            if (!view || !TargetHpView.Read(view, out int hp, out int max)) return;
            Line(string.Format(Loc.TargetHpLine, hp, max));
        }

        private static void Line(string s) { Sb.Append('\n').Append(s); }

        /// <summary>
        /// Matches only single-digit indices separated by exactly " (".
        /// </summary>
        private static readonly Regex PairRx = new Regex(@"\{(\d)\} \(\{(\d)\}\)");   // stock composition shape, any semantics

        /// <summary>
        /// Keyed by format string, so it grows with each distinct format seen.
        /// </summary>
        private static readonly Dictionary<string, Match> Pairs = new Dictionary<string, Match>(16);

        // any mod's timer row, any language: "2h 4m 16s (11%)" values or "01:30" stopwatches, with or without markup
        private static readonly Regex TimerLike = new Regex(@"\d+(?:[.,]\d+)?\s*%|\b\d+\s*[hms]\b|\b\d{1,2}:\d{2}\b", RegexOptions.Compiled);
        /// <summary>
        /// Matches opening or closing rich-text tags that start with a letter or '#'.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
        private static readonly StringBuilder Own = new StringBuilder(128);
        private static readonly Func<TeleportWorld, bool> HaveTarget = AccessTools.MethodDelegate<Func<TeleportWorld, bool>>(AccessTools.Method(typeof(TeleportWorld), "HaveTarget"));

        /// <summary>
        /// Only the first match, in the order plant, pickable, fermenter, cooking station, smelter,
        /// sap collector, beehive, adds rows. Time comes from ZNet when available, otherwise the
        /// local clock.
        /// </summary>
        private static void Extra(GameObject obj, Plant plant, Pickable pick)
        {
            DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;

            if (plant)
            {
                // Only plants whose status reads 0 get a row. Example: grow 3000 s and planted 750
                // s ago shows 37m 30s and 25.00%.
                if (Convert.ToInt32(PlantStatus.GetValue(plant)) != 0 || Zdo(plant) == null) return;
                float grow = GrowTime(plant);
                double t = Planted(plant);
                if (grow <= 0) return;
                Line(Fmt(Loc.HvGrow, Val(Time(grow - t), t / grow), Val(Pct(t / grow), t / grow)));
                return;
            }

            if (pick)
            {
                ZDO z = Zdo(pick);
                if (z == null || !Picked(pick) || pick.m_respawnTimeMinutes <= 0f) return;
                double total = pick.m_respawnTimeMinutes * 60.0;
                // The picked time is stored as DateTime ticks.
                double t = (now - new DateTime(z.GetLong(ZDOVars.s_pickedTime, 0L))).TotalSeconds;
                Line(Fmt(Loc.HvRegrow, Val(Time(total - t), t / total), Val(Pct(t / total), t / total)));
                return;
            }

            Fermenter fermenter = obj.GetComponentInParent<Fermenter>();
            if (fermenter)
            {
                ZDO z = Zdo(fermenter);
                if (z == null) return;
                long start = z.GetLong(ZDOVars.s_startTime, 0L);
                // A zero start time or empty contents means nothing is fermenting.
                if (start == 0L || z.GetInt(ZDOVars.s_content, 0) == 0) return;
                double t = (now - new DateTime(start)).TotalSeconds;
                // A finished batch gets no row.
                if (t >= fermenter.m_fermentationDuration) return;
                double frac = t / fermenter.m_fermentationDuration;
                Line(Fmt(Loc.HvFerment, Val(Time(fermenter.m_fermentationDuration - t), frac), Val(Pct(frac), frac)));
                return;
            }

            CookingStation cooking = obj.GetComponentInParent<CookingStation>();
            if (cooking)
            {
                ZDO z = Zdo(cooking);
                if (z == null || cooking.m_slots == null) return;
                for (int i = 0; i < cooking.m_slots.Length; i++)
                {
                    // The item name and the cook time are both read under the same "slotN" key.
                    string item = z.GetString("slot" + i, "");
                    if (string.IsNullOrEmpty(item)) continue;
                    float cookTime = z.GetFloat("slot" + i, 0f);
                    CookingStation.ItemConversion conv = null;
                    for (int c = 0; c < cooking.m_conversion.Count; c++)
                    {
                        var x = cooking.m_conversion[c];
                        // A slot matches either a raw input (m_from) or a finished output (m_to).
                        if ((x.m_from && x.m_from.gameObject.name == item) || (x.m_to && x.m_to.gameObject.name == item)) { conv = x; break; }   // don’t resolve slot names in the hot path
                    }
                    if (conv == null || !conv.m_to) continue;
                    // cooked is true while the slot still holds the input item, so the row counts
                    // toward the cook time.
                    bool cooked = conv.m_from && conv.m_from.gameObject.name == item;
                    string name = Loc.Item(conv.m_to.m_itemData.m_shared.m_name);
                    float frac = cookTime / conv.m_cookTime;
                    // Example with a 20 s cook time: raw at 5 s shows 15 s and 25%. Finished at 30
                    // s shows 10 s until 2 x 20 s, colored by 2 - 1.5 = 0.5.
                    if (cooked) Line(Fmt(Loc.HvCook, name, Val(Time(conv.m_cookTime - cookTime), frac), Val(Pct(frac), frac)));
                    else if (cookTime < conv.m_cookTime * 2f) Line(Fmt(Loc.HvBurn, name, Val(Time(conv.m_cookTime * 2f - cookTime), 2.0 - frac)));
                }
                return;
            }

            Smelter smelter = obj.GetComponentInParent<Smelter>();
            if (smelter)
            {
                // time until the current ore lands in the output; windmill-driven smelters run at the mill's power output.
                ZDO z = Zdo(smelter);
                if (z == null) return;
                int queued = z.GetInt(ZDOVars.s_queued, 0);
                if (queued <= 0) return;
                float secPer = z.GetFloat(ZDOVars.s_bakeTimer, 0f), frac = secPer / smelter.m_secPerProduct;
                float rate = smelter.m_windmill ? smelter.m_windmill.GetPowerOutput() : 1f;
                // A near-zero rate would give huge times, so a dash is shown instead.
                if (rate < 0.01f) { Line(Fmt(Loc.HvSmeltNow, Val("—", frac), Val(Pct(frac), frac), queued)); return; }
                // Example: 30 s per item, 10 s done, rate 0.5, 3 queued gives 40 s until the next
                // item and 40 + 2 x 30 / 0.5 = 160 s for all.
                float until = (smelter.m_secPerProduct - secPer) / rate, all = until + (queued - 1) * smelter.m_secPerProduct / rate;
                Line(Fmt(Loc.HvSmeltNow, Val(Time(until), frac), Val(Pct(frac), frac), queued));
                if (queued > 1) Line(Fmt(Loc.HvSmeltAll, Val(Time(all), frac)));
                return;
            }

            // sap collectors: when the next unit lands, and when the collector is full.
            SapCollector sap = obj.GetComponentInParent<SapCollector>();
            if (sap)
            {
                ZDO z = Zdo(sap);
                float per = sap.m_secPerUnit;
                if (z == null || per <= 0f) return;
                int lvl = z.GetInt(ZDOVars.s_level, 0);
                ResourceRoot root = SapRoot(sap);
                if (lvl >= sap.m_maxLevel || !root || !root.CanDrain(1f)) return;
                long last = z.GetLong(ZDOVars.s_lastTime, 0L);
                // Capped at one unit. Example: per 600, stored 100 and 200 s since the last update
                // gives 300, so the fraction is 0.5 and the wait is 300 s.
                double acc = Math.Min(per, z.GetFloat(ZDOVars.s_product, 0f) + (last > 0 ? Math.Max(0.0, (now - new DateTime(last)).TotalSeconds) : 0.0));
                double frac = acc / per, wait = per - acc;
                Line(Fmt(Loc.HvHoney, Val(Time(wait), frac), Val(Pct(frac), frac)));
                // Continuing the example at level 2 of 5: full in 300 + 2 x 600 = 1500 s, colored
                // by (2 + 0.5) / 5 = 0.5.
                if (lvl + 1 < sap.m_maxLevel) Line(Fmt(Loc.HvFull, Val(Time(wait + (double)(sap.m_maxLevel - lvl - 1) * per), (lvl + frac) / sap.m_maxLevel)));
                return;
            }

            Beehive beehive = obj.GetComponentInParent<Beehive>();
            if (beehive)
            {
                // same clock as SapCollector, gated by the hive’s own preconditions.
                ZDO z = Zdo(beehive);
                float per = beehive.m_secPerUnit;
                if (z == null || per <= 0f) return;
                int lvl = z.GetInt(ZDOVars.s_level, 0);
                if (lvl >= beehive.m_maxHoney || !HiveBiome(beehive) || !HiveSpace(beehive)) return;
                long last = z.GetLong(ZDOVars.s_lastTime, 0L);
                // Not capped as in the sap branch; a negative wait still prints 0 s and the
                // percentage stops at 100%.
                double acc = z.GetFloat(ZDOVars.s_product, 0f) + (last > 0 ? Math.Max(0.0, (now - new DateTime(last)).TotalSeconds) : 0.0);
                double frac = acc / per, wait = per - acc;
                Line(Fmt(Loc.HvHoney, Val(Time(wait), frac), Val(Pct(frac), frac)));
                if (lvl + 1 < beehive.m_maxHoney) Line(Fmt(Loc.HvFull, Val(Time(wait + (double)(beehive.m_maxHoney - lvl - 1) * per), (lvl + frac) / beehive.m_maxHoney)));
            }
        }
    }
}
