using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// Rides on the vanilla tooltip pipeline instead of replacing it: we hand UITooltip a marker text,
    /// which keeps its stock hover machinery running. Whatever other mods write into the stock plate is read
    /// back out and rendered in our own plate, stripped of its markup. The tooltip prefab configured in Unity
    /// is never touched. Detection is by field only.
    public static class Harvest
    {
        /// <summary>A single zero-width space: not empty for vanilla, yet it occupies no visible space of its own.</summary>
        public const string Marker = "\u200B";

        /// <summary>What stock vanilla uses for every hover element. We decide by comparing against it.</summary>
        private static GameObject _default;
        private static float _dumpAt;

        private static GameObject Default()
        {
            // Unity's null check also treats a destroyed prefab as missing, so the lookup is
            // redone after a scene change.
            if (_default) return _default;
            InventoryGui inv = InventoryGui.instance;
            GameObject slot = inv && inv.m_playerGrid ? inv.m_playerGrid.m_elementPrefab : null;
            UITooltip element = slot ? slot.GetComponent<UITooltip>() : null;
            _default = element ? element.m_tooltipPrefab : null;
            return _default;
        }

        /// True when this element's prefab has been overridden by something - LocalizationPlus's
        /// AddHoverItemInfo describe/compare mode, or in principle any other tooltip-derived prefab. The vanilla
        /// and default plates pass false, so they keep the plain layout.
        public static bool Custom(UITooltip tooltip)
        {
            GameObject vanilla = Default();
            // This is false while the default prefab cannot be found yet, so everything keeps the
            // plain layout.
            return vanilla && tooltip && tooltip.m_tooltipPrefab && tooltip.m_tooltipPrefab != vanilla;
        }

        /// True while this element's tooltip is still our own marker.
        public static bool Marked(UITooltip tooltip)
        {
            return tooltip && Map.TryGetValue(tooltip, out _);
        }

        /// Collapses a view to nothing, or restores it, without deactivating it.
        public static void Mute(GameObject view, bool on)
        {
            if (!view) return;
            // The view stays active so its own scripts keep running. Only scale, alpha and
            // raycasts change.
            view.transform.localScale = on ? Vector3.zero : Vector3.one;
            CanvasGroup cg = view.GetComponent<CanvasGroup>() ?? view.AddComponent<CanvasGroup>();
            cg.alpha = on ? 0f : 1f;
            cg.blocksRaycasts = !on;
            cg.interactable = !on;
        }

        /// <summary>
        /// Weak keys let destroyed tooltip elements drop out of the map without an explicit Unmark.
        /// </summary>
        private static readonly ConditionalWeakTable<UITooltip, ItemDrop.ItemData> Map = new ConditionalWeakTable<UITooltip, ItemDrop.ItemData>();
        private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(UITooltip), "m_current");
        private static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

        // Strips every XML-looking tag vanilla and the text mods emit.
        private static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);

        private static string Clean(string raw) { return Tags.Replace(raw, ""); }

        private static readonly List<string> Lines = new List<string>(16);
        private static readonly List<KeyValuePair<string, Color?>> Blocks = new List<KeyValuePair<string, Color?>>(16);
        private static readonly Regex ColorTag = new Regex(@"<color=""?(#[0-9A-Fa-f]{3,8}|[A-Za-z]+)""?>", RegexOptions.Compiled);

        private static ItemDrop.ItemData _cacheItem;
        private static GameObject _cacheRoot;
        private static float _cacheUntil;
        private static int _cacheSig;

        /// Rebuilds our plate from every text found under the given window, unless nothing changed since the
        /// last pass. Long lines without a dash go to the body, "a - b" lines become a pair of rows and lines
        /// ending in a colon become headers.
        public static Tip Plate(Tip tip, GameObject root, string title, string source)
        {
            Blocks.Clear();
            if (root)
            {
                if (Plugin.DebugLog.Value && Time.unscaledTime >= _dumpAt)
                {
                    // The diagnostic dump is throttled to once every 3 seconds of unscaled time.
                    _dumpAt = Time.unscaledTime + 3f;
                    StringBuilder dump = new StringBuilder(256);
                    foreach (Text t in root.GetComponentsInChildren<Text>(true))
                    {
                        dump.Append(t.transform.parent ? t.transform.parent.name + "/" : "")
                            .Append(t.name)
                            .Append(t.gameObject.activeInHierarchy ? "" : "(off)")
                            .Append('=')
                            .Append(t.text.Replace("\n", "\\n"))
                            .Append(" | ");
                    }
                    Plugin.Log.LogInfo("[diag] plate window texts: " + dump);
                }
                // TextMeshPro texts are read before legacy Text, and this order feeds the
                // signature. Inactive children are included too.
                foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true)) AddBlock(t.text);
                foreach (Text t in root.GetComponentsInChildren<Text>(true)) AddBlock(t.text);
            }
            // The signature starts at count + 1 so that an empty list gives 1, which differs from
            // the 0 Sig returns when disabled. Each line folds in as sig * 31 + hash, and overflow
            // wraps silently in unchecked C#. Order matters: the same lines in another order give
            // another signature.
            int sig = Blocks.Count + 1;
            for (int i = 0; i < Blocks.Count; i++) sig = sig * 31 + Blocks[i].Key.GetHashCode();
            // The same blocks and the same title mean the plate is already current. The tip is
            // returned untouched, so rows are not rebuilt every frame.
            if (tip.Version == sig && tip.Title == title) return tip;
            tip.Reset(title, sig);
            tip.Source = source;
            foreach (KeyValuePair<string, Color?> block in Blocks)
            {
                string text = block.Key;
                Color? tint = block.Value;
                int dash = text.IndexOf(" - ", StringComparison.Ordinal);
                // A line of 110 or more characters with no " - " is treated as prose and appended
                // to the body. Each further line is joined with a newline.
                if (text.Length >= 110 && dash < 0)
                {
                    tip.Body = tip.Body == null ? text : tip.Body + "\n" + text;
                }
                else if (dash > 0)
                {
                    // "Frost - 20" becomes two rows: "Frost", then "20" with the two extra flags
                    // set.
                    tip.AddRow(text.Substring(0, dash), "", null, tint, null, false, false);
                    tip.AddRow(text.Substring(dash + 3), "", null, tint, null, true, true);
                }
                else if (text.EndsWith(":", StringComparison.Ordinal))
                {
                    // "Effects:" becomes the header "EFFECTS".
                    tip.Rows.Add(new Tip.Row { Head = true, Label = text.TrimEnd(':').ToUpperInvariant() });
                }
                else
                {
                    tip.AddRow(text, "", null, tint, null, false, false);
                }
            }
            return tip;
        }

        // Splits a text into lines, drops junk and remembers any clearly coloured tint of each line.
        private static void AddBlock(string raw)
        {
            // Unlike Collect, this keeps duplicate lines, because a repeated line may carry a
            // different tint.
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string part in raw.Split('\n'))
            {
                string text = Clean(part).Trim();
                if (Junk(text)) continue;
                Color? tint = null;
                Match m = ColorTag.Match(part);
                // A tint is kept only when the colour is clearly coloured, meaning the max minus
                // min channel exceeds 0.25. #FF0000 gives 1 - 0 = 1 and is kept. Greys such as
                // #808080 give 0 and are ignored, so plain text keeps the default colour.
                if (m.Success && ColorUtility.TryParseHtmlString(m.Groups[1].Value, out Color c) && Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b)) > 0.25f)
                    tint = c;
                Blocks.Add(new KeyValuePair<string, Color?>(text, tint));
            }
        }

        private static GameObject Root(ItemDrop.ItemData item)
        {
            // Only the plate of the element under the pointer counts, and only when that element
            // is still marked with this exact item. Otherwise an old or foreign plate could be
            // read into the wrong item's tooltip. Both fields are static, so they are read with a
            // null target.
            if (item == null || !(CurrentField.GetValue(null) is UITooltip current) || !current || !Map.TryGetValue(current, out ItemDrop.ItemData marked) || marked != item) return null;
            return TooltipField.GetValue(null) as GameObject;
        }

        // Empty lines, our own marker, Unity's default "Test Text" and bare [placeholders] are never worth keeping.
        private static bool Junk(string line)
        {
            return line.Length == 0 || line == Marker || line == "Test Text" || Placeholder.IsMatch(line);
        }

        // Gathers every distinct, tag-stripped line from the texts of the plate.
        private static void Collect(GameObject root)
        {
            Lines.Clear();
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true)) Add(t.text);
            foreach (Text t in root.GetComponentsInChildren<Text>(true)) Add(t.text);
        }

        private static void Add(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string part in Clean(raw).Split('\n'))
            {
                string line = part.Trim();
                if (!Junk(line) && !Lines.Contains(line)) Lines.Add(line);
            }
        }

        public static int Sig(ItemDrop.ItemData item)
        {
            if (!Plugin.TooltipExtra.Value) return 0;
            GameObject root = Root(item);
            if (!root) return 0;
            // Reading the plate is costly, so the result for the same item and plate is reused for
            // 0.25 s of unscaled time.
            if (item == _cacheItem && root == _cacheRoot && Time.unscaledTime < _cacheUntil) return _cacheSig;
            _cacheItem = item; _cacheRoot = root; _cacheUntil = Time.unscaledTime + 0.25f;
            Collect(root);
            int sig = Lines.Count + 1;
            for (int i = 0; i < Lines.Count; i++) sig = sig * 31 + Lines[i].GetHashCode();
            _cacheSig = sig;
            return sig;
        }

        public static void Fill(Tip tip, ItemDrop.ItemData item)
        {
            if (!Plugin.TooltipExtra.Value) return;
            GameObject root = Root(item);
            if (!root) return;
            Collect(root);
            // With no usable lines, nothing is added, not even the header.
            if (Lines.Count == 0) return;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[diag] custom tooltip of " + item.m_shared.m_name + ": " + string.Join(" | ", Lines));
            bool made = false;
            for (int i = 0; i < Lines.Count; i++)
            {
                string line = Lines[i];
                Match key = KeyHint.Match(line);
                if (key.Success)
                {
                    // "[E] to eat" gives key "E" and action "eat", with a leading joiner word
                    // dropped. When nothing follows the key, the text before it is used instead,
                    // so "Eat [E]" gives "Eat".
                    string act = Joiner.Replace(line.Substring(key.Index + key.Length).Trim(), "");
                    string intro = line.Substring(0, key.Index).Trim();
                    tip.AddKey(key.Groups[1].Value, act.Length > 0 ? act : intro);
                    continue;
                }
                // The extra-section header is added once, just before the first line that is not a
                // key hint. A plate made only of key hints gets no header.
                if (!made) { made = true; tip.Rows.Add(new Tip.Row { Head = true, Label = Loc.TipExtra.ToUpperInvariant() }); }
                int sep = line.IndexOf(": ", StringComparison.Ordinal);
                Match stat = Trailing.Match(line);
                // The separator must have text after it. "Weight: 1.5" gives "Weight" / "1.5",
                // while "Weight: " falls through to the next rules.
                if (sep > 0 && sep < line.Length - 2) tip.AddRow(line.Substring(0, sep), line.Substring(sep + 2).Trim());
                else if (stat.Success) tip.AddRow(stat.Groups[1].Value, stat.Groups[2].Value);
                else tip.AddRow(line, "", null, null, null, line.Length < 24);
            }
        }

        private static readonly Regex Placeholder = new Regex(@"^\[[A-Za-z0-9_ ]+\]$", RegexOptions.Compiled);
        private static readonly Regex KeyHint = new Regex(@"\[([A-Za-z0-9 ]{1,16})\]", RegexOptions.Compiled);
        /// <summary>
        /// This splits a trailing number off the label. "Armor +12%" gives "Armor" and "+12%", and
        /// "Speed 1,5" gives "Speed" and "1,5".
        /// </summary>
        private static readonly Regex Trailing = new Regex(@"^(.*\S)\s+([+\-]?\d+(?:[.,]\d+)?%?)$", RegexOptions.Compiled);
        private static readonly Regex Joiner = new Regex(@"^(?:to|for|чтобы|для|um|pour|para|per)\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// Remember which item this element shows and turn its hover text into our marker, so UITooltip keeps
        /// running its own stock path.
        public static void Mark(UITooltip tooltip, ItemDrop.ItemData item)
        {
            // ConditionalWeakTable.Add throws when the key is already present, so any earlier
            // entry is removed first. This lets the same element be marked again with another
            // item.
            Map.Remove(tooltip);
            Map.Add(tooltip, item);
            // Both text and topic are set, so neither one is empty for the stock path.
            tooltip.m_text = Marker;
            tooltip.m_topic = Marker;
        }

        /// Stop remembering this element.
        public static void Unmark(UITooltip tooltip) { Map.Remove(tooltip); }

        /// While the element is still marked, hides the stock plate so that only our own plate shows.
        public static void Hover(UITooltip tooltip)
        {
            if (!Marked(tooltip)) return;
            // The stock plate may not exist yet or may already be destroyed.
            if (!(TooltipField.GetValue(null) is GameObject plate) || !plate) return;
            CanvasGroup cg = plate.GetComponent<CanvasGroup>() ?? plate.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }
    }
}
