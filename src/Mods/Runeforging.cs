using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    // Support for Balrond Runeforging: its item rarity (custom data Balrond.Rarity, 1..4 or the tier words)
    // with the colours and labels of its rarity table, its skill, and its own Improve tab, reached through
    // reflection only.
    public static class Runeforging
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader; if it is absent, nothing in this class
        /// switches on.
        /// </summary>
        public const string Guid = "balrond.astafaraios.Runeforging";

        // The skill Runeforging adds.
        public const int SkillId = 16050;
        /// <summary>
        /// Keys in the item's m_customData; Level and CustomName read them and Preview writes the
        /// rarity key.
        /// </summary>
        private const string KeyRarity = "Balrond.Rarity";
        private const string KeyName = "Balrond.CustomName";
        private const string Skill = "$balrond_runeforging_skill_name";
        private const string SkillText = "$balrond_runeforging_skill_desc";

        /// <summary>
        /// Set only at the end of a successful Probe, so every reader sees false until the rarity
        /// table and localizer are all bound.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Indexed by tier 0..4, with 0 for an item without rarity, so Level's results index these
        /// arrays directly.
        /// </summary>
        private static readonly Color[] Colors = new Color[5];
        private static readonly string[] Labels = new string[5];
        private static Func<int, string> _label;
        private static Func<string, string> _translate;
        private static string _lang;

        /// <summary>
        /// True only when every Improve-tab piece was found; each Improve member checks it before
        /// calling a delegate that would otherwise be null.
        /// </summary>
        private static bool _improve;
        private static AccessTools.FieldRef<bool> _active;      // ImproveUIState.Active, the tab is shown
        private static AccessTools.FieldRef<bool> _improving;   // ImproveUIState.IsImproving, crafting is running
        private static AccessTools.FieldRef<float> _timer;      // elapsed seconds
        private static AccessTools.FieldRef<Button> _tab;
        private static Action _reset;
        private static Func<ItemDrop.ItemData, System.Collections.IList> _cost; // ImproveCost.GetCost
        private static Func<InventoryGui, CraftingStation, float> _duration;    // ImproveUI.GetImproveDuration
        private static System.Reflection.FieldInfo _costItem, _costAmount;      // ImproveCostEntry.Item (ItemDrop), .Amount

        // kept as delegates/refs so no Runeforging type is referenced at load time
        public static void Probe()
        {
            // Reset first so a repeated probe that fails leaves the support switched off.
            On = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
            var asm = info.Instance.GetType().Assembly;
            var cfg = asm.GetType("BalrondItemRarity.RarityConfig");
            var level = asm.GetType("BalrondItemRarity.ItemRarity");
            var def = asm.GetType("BalrondItemRarity.RarityDef");
            var tt = asm.GetType("BalrondItemRarity.LocalizationSystem.TranslationTool");
            var get = cfg != null && level != null ? AccessTools.Method(cfg, "Get", new[] { level }) : null;
            var color = def != null ? AccessTools.Field(def, "Color") : null;
            var lbl = def != null ? AccessTools.Property(def, "LocalizedLabel") : null;
            var loc = tt != null ? AccessTools.Method(tt, "Localize", new[] { typeof(string) }) : null;
            if (get == null || color == null || lbl == null || loc == null)
            {
                Plugin.Log.LogWarning("Balrond Runeforging: its rarity classes were not found, rarity is not shown.");
                return;
            }
            // Colours are read once, for the five enum values 0..4; labels are fetched lazily
            // because they depend on the language.
            for (int num = 0; num < 5; num++)
            {
                var r = get.Invoke(null, new[] { Enum.ToObject(level, num) });
                Colors[num] = (Color)color.GetValue(r);
            }
            // Probed before On is set, and its failure only disables the tab, not rarity display.
            ProbeImprove(asm);
            // Each call looks the rarity definition up again; Label caches the result per
            // language.
            _label = num => lbl.GetValue(get.Invoke(null, new[] { Enum.ToObject(level, num) })) as string;
            _translate = s => loc.Invoke(null, new object[] { s }) as string;
            On = true;
            Plugin.Log.LogInfo("Balrond Runeforging found: rarity frames, coloured names, the skill name and the tooltip header are handled.");
        }

        // The Improve tab itself: its state and the cost/duration of the tier it is about to make.
        // Handed over as delegates so no mod type is referenced, and skipped whole if any piece is missing.
        private static void ProbeImprove(System.Reflection.Assembly asm)
        {
            var st = asm.GetType("BalrondItemRarity.UI.ImproveUIState");
            var cost = asm.GetType("BalrondItemRarity.UI.ImproveCost");
            var entry = asm.GetType("BalrondItemRarity.UI.ImproveCostEntry");
            var ui = asm.GetType("BalrondItemRarity.UI.ImproveUI");
            var fA = st != null ? AccessTools.Field(st, "Active") : null;
            var fI = st != null ? AccessTools.Field(st, "IsImproving") : null;
            var fT = st != null ? AccessTools.Field(st, "ImproveTimer") : null;
            var fB = st != null ? AccessTools.Field(st, "TabButton") : null;
            var reset = st != null ? AccessTools.Method(st, "Reset") : null;
            var getCost = cost != null ? AccessTools.Method(cost, "GetCost", new[] { typeof(ItemDrop.ItemData) }) : null;
            var fItem = entry != null ? AccessTools.Field(entry, "Item") : null;
            var fAmt = entry != null ? AccessTools.Field(entry, "Amount") : null;
            var dur = ui != null ? AccessTools.Method(ui, "GetImproveDuration", new[] { typeof(InventoryGui), typeof(CraftingStation) }) : null;
            // All or nothing: a partly bound tab would leave some delegates null while _improve
            // claimed support.
            if (fA == null || fI == null || fT == null || fB == null || reset == null || getCost == null || fItem == null || fAmt == null || dur == null)
            {
                Plugin.Log.LogWarning("Balrond Runeforging: its Improve tab was not found, the crafting panel shows no Improve tab.");
                return;
            }
            _active = AccessTools.StaticFieldRefAccess<bool>(fA);
            _improving = AccessTools.StaticFieldRefAccess<bool>(fI);
            _timer = AccessTools.StaticFieldRefAccess<float>(fT);
            _tab = AccessTools.StaticFieldRefAccess<Button>(fB);
            _reset = () => reset.Invoke(null, null);
            _cost = it => getCost.Invoke(null, new object[] { it }) as System.Collections.IList;
            _duration = (gui, st2) => (float)dur.Invoke(null, new object[] { gui, st2 });
            _costItem = fItem;
            _costAmount = fAmt;
            _improve = true;
        }

        // Runeforging's own Improve tab (BalrondItemRarity.UI.ImproveUI), reused rather than rebuilt.
        public static bool Improving => _improve && _active();

        public static GameObject Tab
        {
            get
            {
                var b = _improve ? _tab() : null;
                // Unity's overloaded bool test, so a destroyed button also yields null.
                return b ? b.gameObject : null;
            }
        }

        public static bool TabAvailable
        {
            get
            {
                if (!_improve) return false;
                var b = _tab();
                // activeSelf, not activeInHierarchy: the button counts as available even while its
                // panel is hidden.
                return b && b.gameObject.activeSelf;
            }
        }

        // Select Runeforging's tab by clicking its own button.
        public static void SelectImprove()
        {
            var b = _improve ? _tab() : null;
            if (b) b.onClick.Invoke();
        }

        // Leaving the screen clears its state.
        public static void ResetImprove()
        {
            // Reset only while the tab is active, so closing other screens leaves Runeforging's
            // state untouched.
            if (_improve && _active()) _reset();
        }

        // How far the running improvement has got. Only reads Runeforging's own timer.
        public static bool Progress(InventoryGui gui, CraftingStation station, out float fraction)
        {
            // -1 marks "no improvement running" for callers that ignore the return value.
            fraction = -1f;
            if (!_improve || !_improving()) return false;
            float d = _duration(gui, station);
            // A non-positive duration counts as finished; e.g. timer 1.5s of 3s gives 0.5.
            fraction = d > 0f ? Mathf.Clamp01(_timer() / d) : 1f;
            return true;
        }

        public static bool IsMax(ItemDrop.ItemData item) => Level(item) >= 4;

        // The item as it will be once the tier is applied: a copy marked one tier up.
        public static ItemDrop.ItemData Preview(ItemDrop.ItemData item)
        {
            // Cloned so the preview tier never touches the real item's custom data.
            var c = item.Clone();
            // Capped at 4, so a top-tier item previews as itself.
            c.m_customData[KeyRarity] = Math.Min(4, Level(item) + 1).ToString();
            return c;
        }

        /// <summary>One material of an Improve cost and how many of it are needed.</summary>
        public struct Price { public ItemDrop Item; public int Amount; }

        /// <summary>
        /// Reused buffer for PullForImprove, so a pull allocates no list; not for concurrent use.
        /// </summary>
        private static readonly List<Price> Scratch = new List<Price>(8);
        public static void Cost(ItemDrop.ItemData item, List<Price> into)
        {
            // Cleared first, so a missing tab or null item leaves an empty cost, which CanAfford
            // treats as affordable.
            into.Clear();
            if (!_improve || item == null) return;
            var list = _cost(item);
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                var it = _costItem.GetValue(o) as ItemDrop;
                // Entries whose prefab is missing or destroyed are dropped instead of costing an
                // unknown item.
                if (!it) continue;
                into.Add(new Price { Item = it, Amount = (int)_costAmount.GetValue(o) });
            }
        }

        /// <summary>True when crafting costs nothing (the no-cost cheat or the no-craft-cost world key).</summary>
        public static bool Free(Player player) => player.NoCostCheat() ||
            (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

        public static bool CanAfford(Player player, List<Price> cost)
        {
            if (Free(player)) return true;
            for (int i = 0; i < cost.Count; i++)
                if (Stock.Count(player, cost[i].Item.m_itemData.m_shared.m_name) < cost[i].Amount) return false;
            return true;
        }

        /// <summary>Tops up the inventory from storage with the materials it lacks for an Improve cost.
        /// False when there is too little in stock or no room in the inventory.</summary>
        public static bool Pull(Player player, List<Price> cost)
        {
            // With storage off nothing can be topped up, so the caller goes on with whatever the
            // inventory holds.
            if (Free(player) || !Stock.On) return true;
            var inv = player.GetInventory();
            for (int i = 0; i < cost.Count; i++)
            {
                var need = cost[i].Amount - Stock.Own(inv, cost[i].Item.m_itemData.m_shared.m_name);
                if (need <= 0) continue;
                // Every material is checked before anything moves, so a shortfall in one never
                // leaves others half-pulled.
                if (Stock.Count(player, cost[i].Item.m_itemData.m_shared.m_name) < cost[i].Amount) return false;
                // room for the whole top-up up front, so no item is ever destroyed
                if (!inv.CanAddItem(cost[i].Item.gameObject, need))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inventoryfull");
                    return false;
                }
            }
            // Second pass: recomputes the need, as the first pass moved nothing.
            for (int i = 0; i < cost.Count; i++)
            {
                var need = cost[i].Amount - Stock.Own(inv, cost[i].Item.m_itemData.m_shared.m_name);
                if (need <= 0) continue;
                int taken = Stock.TakeByName(player, cost[i].Item.m_itemData.m_shared.m_name, need);
                // If the add fails anyway, the taken stack is dropped 1m above the player rather
                // than lost.
                if (taken > 0 && inv.AddItem(cost[i].Item.gameObject.name, taken, 1, 0, 0L, "") == null)
                    UnityEngine.Object.Instantiate(cost[i].Item.gameObject,
                        player.transform.position + Vector3.up, Quaternion.identity)
                        .GetComponent<ItemDrop>().m_itemData.m_stack = taken;
            }
            return true;
        }

        public static int Level(ItemDrop.ItemData item)
        {
            // Empty, missing or unknown values count as tier 0; with the support off every item is
            // tier 0.
            if (!On || item == null || item.m_customData == null || !item.m_customData.TryGetValue(KeyRarity, out var s) || string.IsNullOrEmpty(s)) return 0;
            // Single-digit fast path (current format) before the general parse.
            char c0 = s[0];
            if (s.Length == 1 && c0 >= '1' && c0 <= '4') return c0 - '0';
            if (char.IsDigit(c0))
            {
                // Multi-digit or out-of-range numbers such as "0" or "12" give tier 0.
                if (!int.TryParse(s, out var i) || i <= 0 || i > 4) return 0;
                return i;
            }
            // Older tier words are accepted case-insensitively.
            if (string.Equals(s, "Uncommon", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(s, "Rare", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(s, "Epic", StringComparison.OrdinalIgnoreCase)) return 3;
            return string.Equals(s, "Legendary", StringComparison.OrdinalIgnoreCase) ? 4 : 0;
        }

        // The current tier and the one an improvement would reach, in the rarity colours, e.g.
        // "Uncommon → Rare". An item already at the top tier shows that tier on both sides.
        public static string Line(ItemDrop.ItemData item)
        {
            int lvl = Level(item);
            int next = Math.Min(4, lvl + 1);
            // ToHtmlStringRGB drops alpha; the arrow uses a fixed muted colour between the two
            // tiers.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Colors[lvl]) + ">" + Label(lvl) +
                   "</color> <color=#8C8070>→</color> <color=#" + ColorUtility.ToHtmlStringRGB(Colors[next]) + ">" +
                   Label(next) + "</color>";
        }

        // Changes with the item's tier and the skill level, so the panel rebuilds when either changes.
        public static int CostKey(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            // Tier times 1000 plus the floored skill, e.g. tier 2 at skill 37.8 gives 2037; unique
            // while the skill stays under 1000.
            return Level(item) * 1000 + (p ? Mathf.FloorToInt(p.GetSkillLevel((Skills.SkillType)SkillId)) : 0);
        }

        /// <summary>Pulls the selected item's Improve materials from storage into the inventory.</summary>
        public static void PullForImprove(InventoryGui gui)
        {
            // Only when the Improve tab is open and this plugin is active, so other tabs never
            // pull materials.
            if (!Improving || !Plugin.Active || !Player.m_localPlayer) return;
            var item = CraftState.ItemOf(CraftState.Selected(gui));
            if (item == null) return;
            Cost(item, Scratch);
            // The result is ignored; a failed pull shows up later as the materials being
            // unaffordable.
            Pull(Player.m_localPlayer, Scratch);
        }

        // The rarity colour for an item's frame; false when the item has no rarity.
        public static bool Frame(ItemDrop.ItemData item, out Color color)
        {
            int lvl = Level(item);
            color = lvl > 0 ? Colors[lvl] : Color.white;
            return lvl > 0;
        }

        // Localized labels, cached per language. The stamp changes on a language switch, so
        // the next call refreshes.
        public static string Label(int level)
        {
            string stamp = Loc.Stamp;
            // A new stamp wipes every cached label so that all tiers refetch in the new language.
            if (stamp != _lang) { _lang = stamp; Array.Clear(Labels, 0, Labels.Length); }
            // Caches the label, but a null from the lookup is fetched again on every call.
            return Labels[level] ?? (Labels[level] = _label((int)level));
        }

        // A custom name the item carries itself (Balrond.CustomName)
        public static string CustomName(ItemDrop.ItemData item)
        {
            return On && item != null && item.m_customData != null && item.m_customData.TryGetValue(KeyName, out var n) && !string.IsNullOrEmpty(n) ? n : null;
        }

        // True when the text is made only of Runeforging's ◆/◈ ornaments and spaces
        public static bool IsHeader(string visible)
        {
            // An empty string is not a header, though an all-space one is.
            if (!On || visible.Length == 0) return false;
            for (int i = 0; i < visible.Length; i++)
            {
                char c = visible[i];
                if (c == '◆' || c == '◈' || c == ' ') continue;
                return false;
            }
            return true;
        }

        public static bool IsSkill(Skills.SkillType type) => On && (int)type == SkillId;

        public static string SkillName() => On ? _translate(Skill) : null;

        public static string SkillDesc() => On ? _translate(SkillText) : null;
    }
}
