/*
 * Detects Grindstone Skills by its plugin GUID and reads its skill pages, language table and skill
 * order through reflection. The GUID check and the member lookup in Probe each run once and cache
 * their answer. Fill copies one page into a caller-owned Page and turns null strings into empty
 * ones. Sort and CanSort work only when the optional order and sort types exist. Book needs the
 * setting on and a successful probe, while NativeSkills is the same setting turned off.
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
    /// <summary>
    /// Reads the skill pages of Grindstone Skills through reflection.
    /// Which of the two skill lists is drawn is a setting.
    /// </summary>
    public static class Grindstone
    {
        public const string Guid = "com.GrindstoneSkills";

        /// <summary>The mod is loaded, whatever this mod does with it.</summary>
        public static bool On
        {
            get
            {
                // -1 means not checked yet; the plugin table is read on first access and the
                // answer is kept from then on.
                if (_on < 0) _on = Chainloader.PluginInfos.ContainsKey(Guid) ? 1 : 0;
                return _on == 1;
            }
        }

        /// <summary>The other mod owns the skill list.</summary>
        public static bool NativeSkills => On && !Plugin.GrindstoneSkillsWindow.Value;

        /// <summary>This mod draws the skill list from the other mod's pages.</summary>
        public static bool Book => On && Plugin.GrindstoneSkillsWindow.Value && Probe();

        private static int _on = -1;

        /// <summary>One entry of a skill page.</summary>
        public sealed class Line
        {
            public string Text;
            public string Term;
            public string Tip;
            public bool Heading;
        }

        public sealed class Perk
        {
            public string Name;
            public string Tip;
            public float Level;
        }

        /// <summary>
        /// One skill page, owned by the caller. <see cref="Fill"/> rebuilds its
        /// lists instead of allocating new ones.
        /// </summary>
        public sealed class Page
        {
            /// <summary>
            /// The capacities are only initial sizes; Fill clears these lists and refills them.
            /// </summary>
            public readonly List<Line> Lines = new List<Line>(16);
            public readonly List<Perk> Perks = new List<Perk>(8);
            public float Level;
            public string About;
        }

        private static bool _probed;
        private static bool _ok;
        private static MethodInfo _for;
        private static MethodInfo _get;
        private static MethodInfo _choose;
        private static PropertyInfo _level;
        private static PropertyInfo _about;
        private static PropertyInfo _entries;
        private static PropertyInfo _perks;
        private static PropertyInfo _current;
        private static PropertyInfo _eText, _eTerm, _eTip, _eHead;
        private static PropertyInfo _pName, _pLevel, _pTip;
        private static Type _sort;

        /// <returns>Whether the page was read.</returns>
        public static bool Fill(Player player, Skills.SkillDef def, Page into)
        {
            // Everything is reset before any check, so the returns that come before anything is
            // read leave an empty page with Level 0 and an empty About.
            into.Lines.Clear();
            into.Perks.Clear();
            into.About = "";
            into.Level = 0f;
            if (!Probe() || player == null || def == null) return false;

            try
            {
                // A null page counts as not read.
                object page = _for.Invoke(null, new object[] { player, def });
                if (page == null) return false;
                // The casts assume these property types; a mismatch throws and lands in the catch
                // below.
                into.Level = (float)_level.GetValue(page, null);
                into.About = (string)_about.GetValue(page, null) ?? "";
                // Entries and Perks are walked as plain IEnumerable because their element types
                // are only known at run time; each element gets a new Line or Perk object.
                foreach (object entry in (System.Collections.IEnumerable)_entries.GetValue(page, null))
                {
                    var line = new Line();
                    line.Text = (string)_eText.GetValue(entry, null) ?? "";
                    line.Term = (string)_eTerm.GetValue(entry, null) ?? "";
                    line.Tip = (string)_eTip.GetValue(entry, null) ?? "";
                    line.Heading = (bool)_eHead.GetValue(entry, null);
                    into.Lines.Add(line);
                }
                foreach (object perk in (System.Collections.IEnumerable)_perks.GetValue(page, null))
                {
                    var p = new Perk();
                    p.Name = (string)_pName.GetValue(perk, null) ?? "";
                    p.Level = (float)_pLevel.GetValue(perk, null);
                    p.Tip = (string)_pTip.GetValue(perk, null) ?? "";
                    into.Perks.Add(p);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the invoked code, so the inner exception's
                // message is logged when there is one.
                Plugin.Log.LogWarning("GrindstoneSkills: skill page of " + def.m_skill + " failed: "
                    + (ex.InnerException ?? ex).Message);
                return false;
            }
        }

        /// <summary>
        /// The mod's words through its own language table, the key itself when
        /// there is none.
        /// </summary>
        public static string Word(string key)
        {
            // Word does not run Probe. Until another member has probed, _get is null and the key
            // comes back unchanged, as it also does on any exception.
            if (_get == null) return key;
            try { return (string)_get.Invoke(null, new object[] { key }); } catch { return key; }
        }

        /// <summary>The mod's own sort, 0 when there is no way to read or change it.</summary>
        public static int Sort
        {
            get
            {
                if (!Probe() || _current == null) return 0;
                // Convert.ToInt32 turns the boxed enum value into its underlying number.
                try { return Convert.ToInt32(_current.GetValue(null, null)); } catch { return 0; }
            }
            set
            {
                if (!Probe() || _choose == null) return;
                // Enum.ToObject turns the number back into a SkillSort value so it matches
                // Choose's parameter type. Example: value 2 becomes the SkillSort member whose
                // value is 2.
                try { _choose.Invoke(null, new object[] { Enum.ToObject(_sort, value) }); }
                catch (Exception ex) { Plugin.Log.LogWarning("GrindstoneSkills: sort change failed: " + ex.Message); }
            }
        }

        public static bool CanSort
        {
            get { return Probe() && _current != null && _choose != null; }
        }

        private static bool Probe()
        {
            if (_probed) return _ok;
            _probed = true;
            try
            {
                // All other types are looked up in the assembly that holds SkillPages.
                Type api = TypeLookup.Find("GrindstoneSkills.SkillPages");
                if (api == null) return false;
                Assembly a = api.Assembly;

                Type skillPage = a.GetType("GrindstoneSkills.SkillPage");
                Type pageEntry = a.GetType("GrindstoneSkills.PageEntry");
                Type pagePerk = a.GetType("GrindstoneSkills.PagePerk");
                Type order = a.GetType("GrindstoneSkills.SkillOrder");
                Type lang = a.GetType("Translations.Lang");
                // The sort type is kept for the Sort setter, which converts numbers to it.
                _sort = a.GetType("GrindstoneSkills.SkillSort");

                _for = AccessTools.Method(api, "For", new Type[] { typeof(Player), typeof(Skills.SkillDef) });
                // The language table is optional; without it Word returns keys as they are.
                _get = lang != null ? AccessTools.Method(lang, "Get", new Type[] { typeof(string) }) : null;

                _level = AccessTools.Property(skillPage, "Level");
                _about = AccessTools.Property(skillPage, "About");
                _entries = AccessTools.Property(skillPage, "Entries");
                _perks = AccessTools.Property(skillPage, "Perks");

                _eText = AccessTools.Property(pageEntry, "Text");
                _eTerm = AccessTools.Property(pageEntry, "Term");
                _eTip = AccessTools.Property(pageEntry, "Tip");
                _eHead = AccessTools.Property(pageEntry, "IsHeading");

                _pName = AccessTools.Property(pagePerk, "Name");
                _pLevel = AccessTools.Property(pagePerk, "Level");
                _pTip = AccessTools.Property(pagePerk, "Tip");

                // Sorting is optional too: _current and _choose stay null without the order and
                // sort types, and _ok does not depend on them.
                if (order != null && _sort != null)
                {
                    _current = AccessTools.Property(order, "Current");
                    _choose = AccessTools.Method(order, "Choose", new Type[] { _sort });
                }

                // Every handle that Fill uses must be present; the language and sort handles are
                // left out of this check.
                _ok = _for != null && _level != null && _about != null && _entries != null
                    && _perks != null && _eText != null && _eTerm != null
                    && _eTip != null && _eHead != null && _pName != null
                    && _pLevel != null && _pTip != null;
                if (!_ok)
                    Plugin.Log.LogWarning("GrindstoneSkills: skill book members not found, " +
                        "the mod's style window shows no skill pages.");
            }
            catch (Exception ex)
            {
                // A throw part way through can leave some handles set, but with _ok false Probe
                // reports failure from now on.
                _ok = false;
                Plugin.Log.LogWarning("GrindstoneSkills: skill book probe failed: " + ex.Message);
            }
            return _ok;
        }
    }
}
