/*
 * Binds Skills Reworked's skills window by reflection so this mod can draw it. The bound parts are
 * its UI controller, attribute registry and mapping, list layout, prestige flow, progression store
 * and config. Probe sets On from the plugin map, then binds public delegates and private
 * MethodInfos. Ready is set true only when the core set resolved. Kind classifies a skill id once
 * and caches the answer; for attributes and their skills it also stores the attribute object in
 * Attr. AttributeName, Collapsed, Toggle and AttributeOf answer only for ids that Kind has already
 * seen. Reset clears both caches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Skills Reworked: the hooks of its skills window, read from the mod by reflection.
    public static class Sr
    {
        /// <summary>
        /// Attribute object per skill id, filled only by Kind.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, object> Attr = new Dictionary<Skills.SkillType, object>(16);
        /// <summary>
        /// Kind's answers per id, vanilla skills included.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, int> Kinds = new Dictionary<Skills.SkillType, int>(32);
        /// <summary>
        /// Reused argument array for the two-argument calls. After Invoke, reflection writes an out
        /// argument back into slot 1, and that is where Kind reads the attribute.
        /// </summary>
        static readonly object[] Args2 = new object[2];

        public const string Guid = "M2Valheim.SkillsReworked";

        /// <summary>
        /// On means the plugin is loaded; Ready means every hook that Own depends on was bound.
        /// </summary>
        public static bool On, Ready;
        public static Skills.SkillType LevelType;
        public static Func<Skills.SkillType, int> Allocated, MaxAllocatable;
        public static Action<Skills.SkillType, int> Change;
        public static Func<int> Unspent, TotalAllocated;
        public static Action ResetAllocated, ApplyConfirm, RebirthConfirm, PrestigeConfirm;
        public static Func<bool> AnyActive;

        static MethodInfo _tryAttr, _tryAttrFor, _isActive, _attrType, _attrName, _canPrestige, _rank, _collapsed, _toggle;
        static Func<bool> _prestigeEnabled, _prestigeAddsPoints;
        static Func<int> _milestonePoints, _milestoneInterval;
        static Func<int> _basePoints;

        // What an id is to the mod - Kind() answers one of these.
        public const int KindHidden = 0, KindLevel = 1, KindAttribute = 2, KindSkill = 3, KindVanilla = 4;

        internal static void Probe()
        {
            // detection is a plain map check
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
            On = true;
            try
            {
                var ui = TypeLookup.Find("SkillsReworked.UI.SkillPanel.SkillUiController");
                var registry = TypeLookup.Find("SkillsReworked.Bootstrap.AttributeRegistry");
                var mapping = TypeLookup.Find("SkillsReworked.Systems.Attributes.AttributeMappingService");
                var points = TypeLookup.Find("SkillsReworked.Systems.Attributes.AttributePointService");
                var layout = TypeLookup.Find("SkillsReworked.UI.SkillPanel.SkillListLayout");
                var api = TypeLookup.Find("SkillsReworked.Api.SkillsReworkedApi");
                var flow = TypeLookup.Find("SkillsReworked.Systems.Prestige.PrestigeFlow");
                var store = TypeLookup.Find("SkillsReworked.Persistence.PlayerProgressionStore");
                var config = TypeLookup.Find("SkillsReworked.Bootstrap.ModConfig");
                // Ready is assigned last in this block, so an exception anywhere here leaves it
                // false and the window stays the game's own.
                LevelType = (Skills.SkillType)AccessTools.PropertyGetter(api, "LevelSkillType").Invoke(null, null);
                Allocated = AccessTools.MethodDelegate<Func<Skills.SkillType, int>>(AccessTools.Method(ui, "GetAllocated"));
                MaxAllocatable = AccessTools.MethodDelegate<Func<Skills.SkillType, int>>(AccessTools.Method(ui, "GetMaxAllocatable"));
                Change = AccessTools.MethodDelegate<Action<Skills.SkillType, int>>(AccessTools.Method(ui, "ChangeAllocated"));
                Unspent = AccessTools.MethodDelegate<Func<int>>(AccessTools.Method(ui, "GetCurrentUnspent"));
                TotalAllocated = AccessTools.MethodDelegate<Func<int>>(AccessTools.Method(ui, "GetTotalAllocated"));
                ResetAllocated = AccessTools.MethodDelegate<Action>(AccessTools.Method(ui, "OnResetClicked"));
                ApplyConfirm = AccessTools.MethodDelegate<Action>(AccessTools.Method(ui, "OnApplyConfirm"));
                RebirthConfirm = AccessTools.MethodDelegate<Action>(AccessTools.Method(ui, "OnRebirthConfirm"));
                PrestigeConfirm = AccessTools.MethodDelegate<Action>(AccessTools.Method(ui, "OnPrestigeConfirm"));
                var baseField = AccessTools.Field(ui, "BaseAvailablePoints"); // the level points a new game opens with
                // Reads the static field on each call, so BasePoints follows later changes to it.
                _basePoints = delegate () { return (int)baseField.GetValue(null); };
                AnyActive = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(mapping, "AnyActive"));
                _tryAttr = AccessTools.Method(registry, "TryGetAttribute");
                _tryAttrFor = AccessTools.Method(mapping, "TryGetAttributeFor");
                _isActive = AccessTools.Method(mapping, "IsActive");
                _attrType = AccessTools.Method(registry, "GetSkillType");
                _attrName = AccessTools.Method(registry, "GetDisplayName");
                _collapsed = AccessTools.Method(layout, "IsCollapsed");
                _toggle = AccessTools.Method(layout, "Toggle");
                _canPrestige = AccessTools.Method(flow, "CanStart");
                _rank = AccessTools.Method(store, "GetPrestigeRank");
                _prestigeEnabled = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(config, "PrestigeEnabled"));
                _prestigeAddsPoints = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(points, "PrestigeAddsPoints"));
                _milestonePoints = AccessTools.MethodDelegate<Func<int>>(AccessTools.PropertyGetter(config, "PrestigeMilestonePoints"));
                _milestoneInterval = AccessTools.MethodDelegate<Func<int>>(AccessTools.PropertyGetter(config, "MilestoneInterval"));
                // MaxAllocatable, TotalAllocated, ResetAllocated, AnyActive and the prestige
                // config getters are not part of this check.
                Ready = Allocated != null && Change != null && Unspent != null && ApplyConfirm != null &&
                    RebirthConfirm != null && PrestigeConfirm != null && _tryAttr != null && _tryAttrFor != null &&
                    _canPrestige != null && _rank != null && _collapsed != null && _toggle != null && _attrName != null &&
                    _isActive != null && _attrType != null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Skills Reworked: window hooks unavailable: " + ex.Message); }
            // Logged whenever the plugin is present, with the outcome of the binding.
            Plugin.Log.LogInfo(Ready
                ? "Skills Reworked detected: its skills window is drawn in mod style."
                : "Skills Reworked detected: the skills window stays the game's own.");
        }

        // The mod's skills window is drawn in mod style: found whole and switched on in the config.
        public static bool Own { get { return On && Ready && Plugin.SrWindow.Value; } }

        // Forgets the cached per-skill answers.
        public static void Reset() { Attr.Clear(); Kinds.Clear(); }

        // What the id is to the mod, cached: the level, an attribute (hidden while inactive), a skill under an attribute or the game's own.
        public static int Kind(Skills.SkillType t)
        {
            // Order of tests: the level id first, then the id as an attribute itself, then the id
            // as a skill under an attribute. Anything else is the game's own.
            int k;
            if (Kinds.TryGetValue(t, out k)) return k;
            if (t == LevelType) k = KindLevel;
            else
            {
                Args2[0] = t; Args2[1] = null;
                // The registry answers whether this id is an attribute; if so, the attribute comes
                // back in slot 1.
                if ((bool)_tryAttr.Invoke(null, Args2))
                {
                    var a = Args2[1];
                    Attr[t] = a;
                    // An inactive attribute is still stored in Attr but classed as hidden.
                    k = (bool)_isActive.Invoke(null, new[] { a }) ? KindAttribute : KindHidden;
                }
                else
                {
                    // Slot 1 is cleared again because the previous call may have written to it.
                    Args2[0] = t; Args2[1] = null;
                    if ((bool)_tryAttrFor.Invoke(null, Args2)) { Attr[t] = Args2[1]; k = KindSkill; }
                    else k = KindVanilla; // the game's own Skills row
                }
            }
            // Every result is cached, so a later change in the mod shows only after Reset.
            Kinds[t] = k;
            return k;
        }
        public static string AttributeName(Skills.SkillType t)
        {
            object a;
            // Null for an id without a stored attribute.
            return Attr.TryGetValue(t, out a) ? (string)_attrName.Invoke(null, new[] { a }) : null;
        }
        public static bool Collapsed(Skills.SkillType t)
        {
            object a;
            // False for an id without a stored attribute.
            return Attr.TryGetValue(t, out a) && (bool)_collapsed.Invoke(null, new[] { a });
        }
        public static void Toggle(Skills.SkillType t)
        {
            object a;
            // Does nothing for an id without a stored attribute.
            if (Attr.TryGetValue(t, out a)) _toggle.Invoke(null, new[] { a });
        }
        public static Skills.SkillType AttributeOf(Skills.SkillType skill)
        {
            object a;
            // Maps a skill to its attribute's skill type; an id with no stored attribute comes
            // back unchanged.
            return Attr.TryGetValue(skill, out a) ? (Skills.SkillType)_attrType.Invoke(null, new[] { a }) : skill;
        }

        // The prestige button shows while prestige is on and the mod's own check lets it start.
        public static bool PrestigeShown(Player p)
        {
            // The cheap checks run first; only then does the mod's CanStart run with the player in
            // slot 0.
            if (!Own || !p || !_prestigeEnabled()) return false;
            Args2[0] = p; Args2[1] = null;
            return (bool)_canPrestige.Invoke(null, Args2);
        }

        // The player's prestige rank, 0 while prestige is off.
        public static int Rank(Player p) { return Own && p && _prestigeEnabled() ? (int)_rank.Invoke(null, new[] { p }) : 0; }

        // the level points a new game opens with
        public static int BasePoints { get { return _basePoints(); } }

        // The mod's prestige prompt - only its first line while prestige adds no points.
        public static string PrestigeConfirmText(Player p)
        {
            // The format placeholders are {0} the next rank, {1} the milestone points and {2} the
            // milestone interval. For example, at rank 2 the prompt shows 3.
            var text = Localization.instance.Localize("$m2_sr_prestige_confirm_text");
            if (!_prestigeAddsPoints())
            {
                // Without a newline the whole text is kept.
                var end = text.IndexOf('\n');
                if (end >= 0) text = text.Substring(0, end);
            }
            return string.Format(text, Rank(p) + 1, _milestonePoints(), _milestoneInterval());
        }
    }
}
