/*
 * Carries settings from an older config file into the current layout. Run reads the file's
 * orphaned entries before anything is bound, backs the file up, and rewrites those entries through
 * a table of rules keyed by revision. It records what it moved, merged and removed in static
 * counters and lists. Split later hands one section's orphans to another config file, Stamp binds
 * and writes the current version and revision and trims stale layout entries, and ShowPending
 * shows the recorded changes once in the main menu. All of this state is static and shared between
 * these calls until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using LanlaNia.Hud;
using HarmonyLib;

namespace LanlaNia.Core
{
    // When a new version renames, moves or merges a setting, the old value stays in the file and
    // BepInEx keeps it as an orphaned entry. The mod reads those entries at boot, before anything is
    // bound, and moves the values to the names the current version uses. The file is copied to a
    // ".bak" with the old version in its name first, so what a user had can be put back.
    public static class ConfigMigration
    {
        /// <summary>
        /// Move renames one key, Drop deletes one, Any merges several boolean keys into one, and
        /// Value replaces a value that still equals an old default.
        /// </summary>
        private enum Kind { Move, Drop, Any, Value }

        // A Value rule changes the value only when the orphan still holds the old default (Was).
        private sealed class Rule
        {
            /// <summary>
            /// The revision that brought in the rule; Run applies it only when the file's stored
            /// revision is below this number.
            /// </summary>
            public int Rev;
            public Kind Kind;
            /// <summary>
            /// Paths in "Section/Key" form; only an Any rule holds more than one.
            /// </summary>
            public string[] From;
            /// <summary>
            /// The target path, except in a Value rule, where it holds the new value itself.
            /// </summary>
            public string To;
            public string Was;
        }

        private static Rule Move(int rev, string from, string to)
        {
            return new Rule { Rev = rev, Kind = Kind.Move, From = new[] { from }, To = to };
        }

        private static Rule Drop(int rev, string from)
        {
            return new Rule { Rev = rev, Kind = Kind.Drop, From = new[] { from } };
        }

        private static Rule Value(int rev, string path, string was, string now)
        {
            return new Rule { Rev = rev, Kind = Kind.Value, From = new[] { path }, Was = was, To = now };
        }

        private static Rule Any(int rev, string to, params string[] from)
        {
            return new Rule { Rev = rev, Kind = Kind.Any, From = from, To = to };
        }

        /// <summary>
        /// Splits at the first slash, so "Ore/Detect" gives "[Ore] Detect" for the note and the
        /// log.
        /// </summary>
        private static string Pretty(string path)
        {
            int sep = path.IndexOf('/');
            return "[" + path.Substring(0, sep) + "] " + path.Substring(sep + 1);
        }

        /// <summary>
        /// Splits at the first slash into the section and key that BepInEx uses to index entries,
        /// so "HUD/RealClock" gives section "HUD" and key "RealClock".
        /// </summary>
        private static ConfigDefinition Def(string path)
        {
            int sep = path.IndexOf('/');
            return new ConfigDefinition(path.Substring(0, sep), path.Substring(sep + 1));
        }
        /// <summary>
        /// Layout number this code writes; a file whose stored revision is at or above it is not
        /// converted.
        /// </summary>
        public const int Revision = 3;
        private const string MetaSection = "Meta";

        /// <summary>
        /// Held by Stamp, which binds both entries and sets them to the current values.
        /// </summary>
        private static ConfigEntry<string> _version;
        private static ConfigEntry<int> _revision;

        /// <summary>
        /// Set by Run or Split when there is something to tell the user; ShowPending clears it, so
        /// the note appears once.
        /// </summary>
        public static bool Pending { get; private set; }

        // What Run found and did, for the boot log and the main-menu note.
        private static string _oldVersion = "";
        /// <summary>
        /// Zero when the file had no revision entry or its value did not parse, and then every rule
        /// applies.
        /// </summary>
        private static int _oldRevision;
        /// <summary>
        /// True when the file had any entries at all, the Meta ones included.
        /// </summary>
        private static bool _existing;
        /// <summary>
        /// Name of the backup copy; it is empty when no copy was made or the copy failed, and
        /// ShowPending then prints "-".
        /// </summary>
        private static string _backup = "";
        private static int _moved;
        private static int _merged;
        private static int _dropped;
        public static int Moved { get { return _moved; } }
        public static int Merged { get { return _merged; } }
        public static int Dropped { get { return _dropped; } }

        // The keys the file had, the targets of moves and merges, and the lists the note shows.
        private static readonly HashSet<string> Present = new HashSet<string>();
        /// <summary>
        /// Paths that moves and merges wrote to, so that ShowPending does not list them as new
        /// settings.
        /// </summary>
        private static readonly HashSet<string> Targets = new HashSet<string>();
        private static readonly List<string> RenamedList = new List<string>();
        private static readonly List<string> MergedList = new List<string>();
        private static readonly List<string> RemovedList = new List<string>();

        /// <summary>
        /// Puts all recorded state back to its starting values, so a later Run begins from an empty
        /// record.
        /// </summary>
        public static void Reset()
        {
            Pending = false;
            _moved = 0;
            _merged = 0;
            _dropped = 0;
            _oldVersion = "";
            _oldRevision = 0;
            _existing = false;
            _backup = "";
            _cfg = null;
            Present.Clear();
            Targets.Clear();
            RenamedList.Clear();
            MergedList.Clear();
            RemovedList.Clear();
        }

        /// <summary>
        /// Applied in array order, oldest revision first, so a later rule sees the keys an earlier
        /// one produced.
        /// </summary>
        private static readonly Rule[] Rules = new[]
        {
            // Revision 1: the smelter settings move to [Automation], feed and fuel merged into one.
            Any(1, "Automation/Smelters", "Crafting/SmelterFeed", "Crafting/SmelterFuel"),
            Move(1, "Crafting/SmelterAuto",  "Automation/SmelterAuto"),
            Move(1, "Crafting/SmelterMenu",  "Automation/SmelterWindow"),
            Move(1, "Keys/SmelterMenu",      "Keys/SmelterWindow"),
            Move(1, "Crafting/SmelterOrder", "Automation/SmelterOrder"),

            // Revision 2: settings regrouped into new sections.
            Move(2, "General/CustomUI",             "Interface/CustomUI"),
            Move(2, "General/Cursor",               "Interface/Cursor"),
            Move(2, "General/CursorSize",           "Interface/CursorSize"),
            Move(2, "General/ModSettingsWindow",    "Interface/ModSettingsWindow"),
            Move(2, "General/MenuClickClose",       "Interface/MenuClickClose"),
            Move(2, "General/RarityLook",           "Interface/RarityLook"),
            Move(2, "General/HideRarityNames",      "Interface/HideRarityNames"),
            Move(2, "General/CenterWindows",        "Interface/CenterWindows"),
            Move(2, "General/WindowGap",            "Interface/WindowGap"),
            Move(2, "General/ModSettingsScale",     "Interface/ModSettingsScale"),
            Move(2, "General/ActiveInterface",      "Interface/ActiveInterface"),
            Move(2, "General/Transparency",         "Interface/Transparency"),
            Move(2, "General/Scale",                "Interface/Scale"),
            Move(2, "General/SettingsKey",          "Interface/SettingsKey"),
            Move(2, "General/Language",             "Interface/Language"),
            Move(2, "General/SeenNew",              "Meta/SeenNew"),
            Move(2, "Ore/Detect",                   "Map/OreDetect"),
            Move(2, "Ore/Radius",                   "Map/OreRadius"),
            Move(2, "Ore/Skip",                     "Map/OreSkip"),
            Move(2, "Ore/Marker",                   "Map/OrePin"),
            Move(2, "Ore/Ping",                     "Map/OrePing"),
            Move(2, "Ore/UpdateShare",              "Map/OreUpdate"),
            Move(2, "Ore/DepletedAt",               "Map/OreThreshold"),
            Move(2, "Harvest/AreaPickup",           "Automation/AreaPickup"),
            Move(2, "Harvest/AreaRadius",           "Automation/AreaRadius"),
            Move(2, "Harvest/AreaSameOnly",         "Automation/AreaSameOnly"),
            Move(2, "Crafting/FromChests",          "Chests/FromChests"),
            Move(2, "Crafting/ChestRange",          "Chests/ChestRange"),
            Move(2, "Crafting/BuildFromChests",     "Chests/BuildFromChests"),
            Move(2, "Crafting/BuildRange",          "Chests/BuildRange"),
            Move(2, "Crafting/ChestLinks",          "Chests/ChestLinks"),
            Move(2, "Inventory/StackRange",         "Chests/StackRange"),
            Move(2, "Inventory/ConfirmQueueExit",   "Crafting/ConfirmQueueExit"),
            Move(2, "Inventory/CraftSortByBiome",   "Crafting/CraftSortByBiome"),
            Move(2, "HUD/BuildHighlight",           "Crafting/BuildHighlight"),
            Move(2, "HUD/SmelterHover",             "Automation/SmelterHover"),
            Move(2, "HUD/CompassPins",              "Map/CompassPins"),
            Move(2, "HUD/CompassNames",             "Map/CompassNames"),
            Move(2, "HUD/CompassRange",             "Map/CompassRange"),
            Move(2, "HUD/CompassChecked",           "Map/CompassChecked"),
            Move(2, "HUD/MinimapShape",             "Map/MinimapShape"),
            Move(2, "HUD/MinimapAnimation",         "Map/MinimapAnimation"),
            Move(2, "HUD/MinimapCoordinates",       "Map/MinimapCoordinates"),
            Move(2, "HUD/MinimapCone",              "Map/MinimapCone"),
            Move(2, "HUD/RealClock",                "Map/RealClock"),
            Move(2, "HUD/WindRelative",             "Map/WindRelative"),
            Move(2, "HUD/HideMinimap",              "Map/HideMinimap"),

            // Revision 3: the default of Interface/Scale went from 1 to 0.8.
            Value(3, "Interface/Scale", "1",               "0.8"),
        };

        // Reads the orphaned entries BepInEx kept from the file before anything is bound. A file at
        // the current revision is left as it is; an older one is backed up and the rules of the later
        // revisions are applied to it.
        public static void Run(ConfigFile cfg)
        {
            // The orphan dictionary is read through Traverse; if it can't be read, Run migrates
            // nothing and leaves all state unchanged.
            var orphans = Traverse.Create(cfg).Property("OrphanedEntries", null)
                .GetValue<Dictionary<ConfigDefinition, string>>();
            if (orphans == null)
                return;

            var defVersion = new ConfigDefinition(MetaSection, "ConfigVersion");
            var defRevision = new ConfigDefinition(MetaSection, "ConfigRevision");
            // A missing key leaves _oldVersion null, which is replaced by an empty string a few
            // lines below.
            orphans.TryGetValue(defVersion, out _oldVersion);
            string persistedRevision;
            orphans.TryGetValue(defRevision, out persistedRevision);
            // A missing or non-numeric revision parses to 0, so a file from before revisions
            // existed gets every rule.
            int.TryParse(persistedRevision, out _oldRevision);
            _oldVersion = _oldVersion ?? "";
            // Counted before the two Meta keys are removed, so a file holding only those keys
            // still counts as existing.
            _existing = orphans.Count > 0;
            _cfg = cfg;

            // Every key the file had, so the note can list the settings that are new.
            foreach (var k in orphans.Keys)
                Present.Add(k.Section + "/" + k.Key);

            // Taken out so the Meta keys are neither migrated nor left behind as orphans; Stamp
            // binds them afresh.
            orphans.Remove(defVersion);
            orphans.Remove(defRevision);

            Plugin.Log.LogInfo("Config: file " + (_existing ? "found" : "new") + ", version '" + _oldVersion + "', revision " + _oldRevision + ", current 1.2.8/" + Revision);

            // A new file has nothing to convert and no note to show.
            if (!_existing)
                return;

            // At the current revision nothing needs converting; only the version may have changed.
            if (_oldRevision >= Revision)
            {
                // Only a change of version is reported here, and the lists in the note stay empty.
                Pending = _oldVersion != "1.2.8";
                return;
            }

            // Back up before changing anything.
            Backup(cfg);

            // Example: a file at revision 1 gets the revision 2 and 3 rules and skips the revision
            // 1 ones, while a file at revision 0 gets all of them.
            for (int i = 0; i < Rules.Length; i++)
            {
                if (Rules[i].Rev > _oldRevision && Rules[i].Rev <= Revision)
                    Apply(Rules[i], orphans);
            }

            // A Value rule changes no counter, so on its own it does not raise the note; a changed
            // version string does.
            Pending = _moved + _merged + _dropped > 0 || _oldVersion != "1.2.8";
        }

        /// <summary>
        /// Edits the orphan dictionary in place, so the values are picked up when the mod later
        /// binds its settings under the new names.
        /// </summary>
        private static void Apply(Rule rule, Dictionary<ConfigDefinition, string> orphans)
        {
            switch (rule.Kind)
            {
                case Kind.Move:
                {
                    ConfigDefinition from = Def(rule.From[0]);
                    string value;
                    // A key the file never had is skipped and not counted.
                    if (!orphans.TryGetValue(from, out value))
                        return;
                    orphans.Remove(from);
                    ConfigDefinition to = Def(rule.To);
                    // If the file already has a value under the new name, that value is kept and
                    // the old one is discarded, but the move is still counted and listed.
                    if (!orphans.ContainsKey(to))
                        orphans[to] = value;
                    _moved++;
                    Targets.Add(rule.To); RenamedList.Add(Pretty(rule.From[0]) + " → " + Pretty(rule.To));
                    return;
                }

                case Kind.Value:
                {
                    // Only a value still at the old default gets the new one; a value the user chose stays.
                    ConfigDefinition def = Def(rule.From[0]);
                    string value;
                    float stored, was;
                    // Example: a stored "1" parses to 1 and matches Was within 0.0001, so it
                    // becomes "0.8"; a stored "1.2" or a non-number stays. Both sides parse with
                    // the invariant culture, so a decimal point is read the same in every locale.
                    if (orphans.TryGetValue(def, out value)
                        && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out stored)
                        && float.TryParse(rule.Was, NumberStyles.Float, CultureInfo.InvariantCulture, out was)
                        && Math.Abs(stored - was) < 0.0001f)
                    {
                        orphans[def] = rule.To;
                        Plugin.Log.LogInfo("Config: " + Pretty(rule.From[0]) + " " + value + " -> " + rule.To + " (new default)");
                    }
                    return;
                }

                case Kind.Drop:
                    // Counted and listed only when the key was actually in the file.
                    if (orphans.Remove(Def(rule.From[0])))
                    { _dropped++; RemovedList.Add(Pretty(rule.From[0])); }
                    return;

                case Kind.Any:
                {
                    bool found = false;
                    bool anyEnabled = false;
                    var pretty = new List<string>();
                    // Every source key that is found is removed, whatever its value.
                    for (int i = 0; i < rule.From.Length; i++)
                    {
                        ConfigDefinition from = Def(rule.From[i]);
                        string value;
                        if (!orphans.TryGetValue(from, out value))
                            continue;
                        found = true;
                        // Only the text "true", in any letter case, counts as on; every other
                        // value counts as off.
                        anyEnabled |= string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        pretty.Add(Pretty(rule.From[i]));
                        orphans.Remove(from);
                    }
                    if (!found)
                        return;
                    // Merging: the consolidation is "any of them", if anyone had it on.
                    ConfigDefinition to = Def(rule.To);
                    // Example: SmelterFeed "false" and SmelterFuel "True" give Smelters "true"; a
                    // value the file already has under the target name wins instead.
                    if (!orphans.ContainsKey(to))
                        orphans[to] = anyEnabled ? "true" : "false";
                    _merged++;
                    Targets.Add(rule.To); MergedList.Add(String.Join(" + ", pretty) + " → " + Pretty(rule.To));
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the file beside itself as "&lt;name&gt;.&lt;old version&gt;.bak", overwriting an
        /// earlier copy of that name. An error is logged and leaves _backup empty instead of
        /// stopping the migration.
        /// </summary>
        private static void Backup(ConfigFile cfg)
        {
            try
            {
                string file = cfg.ConfigFilePath;
                if (!File.Exists(file))
                    return;
                // With no version it's the original file, from before the number was in it.
                string tag = string.IsNullOrEmpty(_oldVersion) ? "old" : _oldVersion;
                _backup = Path.GetFileNameWithoutExtension(file) + "." + tag + ".bak";
                File.Copy(file, Path.Combine(Path.GetDirectoryName(file), _backup), true);
            }
            catch (Exception e)
            {
                _backup = "";
                Plugin.Log.LogWarning("Config backup failed: " + e.Message);
            }
        }

        // Moves the orphaned entries of one section from the main file into another config file,
        // keeping the values the target already has, and saves the target.
        public static int Split(ConfigFile main, ConfigFile target, string section)
        {
            // Both dictionaries are read through Traverse; if either can't be read, nothing moves
            // and 0 is returned.
            var from = Traverse.Create(main).Property("OrphanedEntries", null).GetValue<Dictionary<ConfigDefinition, string>>();
            var to = Traverse.Create(target).Property("OrphanedEntries", null).GetValue<Dictionary<ConfigDefinition, string>>();
            if (from == null || to == null)
                return 0;

            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            var defs = new List<ConfigDefinition>();
            foreach (var k in from.Keys)
                if (k.Section == section)
                    defs.Add(k);
            if (defs.Count == 0)
                return 0;

            // Backs up the main file only when no copy exists yet from Run or an earlier Split.
            if (_backup.Length == 0)
                Backup(main);

            string file = System.IO.Path.GetFileName(target.ConfigFilePath);
            int values = 0;
            for (int i = 0; i < defs.Count; i++)
            {
                ConfigDefinition d = defs[i];
                // A key the target already has, as an orphan or as a bound entry, keeps the
                // target's value; the main file's copy is dropped either way.
                if (!to.ContainsKey(d) && !target.ContainsKey(d))
                {
                    to[d] = from[d];
                    values++;
                }
                from.Remove(d);
            }
            // The count includes entries that were not copied, and one note line is added per
            // section, such as "[Section] (4) → other.cfg".
            _moved += defs.Count;
            Pending = true;
            RenamedList.Add("[" + section + "] (" + defs.Count + ") → " + file);
            Plugin.Log.LogInfo("Config: " + defs.Count + " [" + section + "] entries moved to " + file + " (" + values + " values taken over, the rest were already there).");
            // Saving writes the target's new values; the removals from the main file reach disk
            // only when that file is saved, as Stamp does.
            target.Save();
            return defs.Count;
        }

        // Writes the current version and revision into the file, drops unused layout entries and saves.
        public static void Stamp(ConfigFile cfg)
        {
            _version = cfg.Bind(MetaSection, "ConfigVersion", "1.2.8", "Version of the mod that wrote this file (filled in by the mod). When it differs from the installed version the mod converts the settings and says so in the main menu.");
            _revision = cfg.Bind(MetaSection, "ConfigRevision", Revision, "Internal number of the settings layout (filled in by the mod).");
            // Set explicitly because Bind can return an entry that already holds another value.
            _version.Value = "1.2.8";
            _revision.Value = Revision;
            // Prune runs before Save so the written file no longer holds the removed entries.
            Prune(cfg);
            cfg.Save();
        }

        // Removes orphaned [Layout] entries of known HUD elements, after a .layout.bak copy of the file.
        private static void Prune(ConfigFile cfg)
        {
            var orphans = Traverse.Create(cfg).Property("OrphanedEntries", null).GetValue<Dictionary<ConfigDefinition, string>>();
            if (orphans == null || orphans.Count == 0)
                return;

            var drop = new List<ConfigDefinition>();
            foreach (var d in orphans.Keys)
            {
                // Only the Layout section is examined; orphans in other sections stay.
                if (d.Section != "Layout")
                    continue;
                for (int i = 0; i < Prefs.All.Count; i++)
                {
                    // Matched by prefix: a Layout key that starts with the Key of any entry in
                    // Prefs.All is dropped, and the break adds it only once.
                    if (d.Key.StartsWith(Prefs.All[i].Key, StringComparison.Ordinal))
                    {
                        drop.Add(d);
                        break;
                    }
                }
            }
            if (drop.Count == 0)
                return;

            // The copy is best effort: a failed copy is logged and the entries are removed anyway.
            try
            {
                string file = cfg.ConfigFilePath;
                // The name is fixed, so each prune overwrites the previous ".layout.bak" copy.
                if (File.Exists(file))
                    File.Copy(file, Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + ".layout.bak"), true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Config backup before pruning failed: " + e.Message);
            }

            for (int i = 0; i < drop.Count; i++)
                orphans.Remove(drop[i]);
            Plugin.Log.LogInfo("Config: " + drop.Count + " unused [Layout] entries of HUD elements removed (kept in a .layout.bak copy).");
        }

        // Shows once, in the main menu, what the conversion changed; settings the file did not have
        // are listed as new.
        public static void ShowPending()
        {
            if (!Pending)
                return;
            // Cleared before the note is built, so a second call does nothing.
            Pending = false;

            // A file without a version is named by the localized old-version text instead of an
            // empty string.
            string from = string.IsNullOrEmpty(_oldVersion) ? Loc.ConfigOldVersion : _oldVersion;
            var newKeys = new List<string>();
            if (_cfg != null)
            {
                // New settings are bound keys that were neither in the file nor written by a move
                // or merge; Meta and the Elements, Layout and Sizes sections are left out.
                foreach (ConfigDefinition d in _cfg.Keys)
                {
                    string path = d.Section + "/" + d.Key;
                    if (d.Section != MetaSection && !Present.Contains(path) && !Targets.Contains(path)
                        && d.Section != "Elements" && d.Section != "Layout" && d.Section != "Sizes")
                        newKeys.Add(Pretty(path));
                }
            }
            // Ordinal sort, so the order does not depend on the user's culture.
            newKeys.Sort(string.CompareOrdinal);

            var sb = new StringBuilder(256);
            Section(sb, Loc.ConfigListRenamed, RenamedList);
            Section(sb, Loc.ConfigListMerged, MergedList);
            Section(sb, Loc.ConfigListRemoved, RemovedList);
            Section(sb, Loc.ConfigListNew, newKeys);

            // With no changes and no new keys the short text is used; otherwise the lists and the
            // backup name, or "-" when there is none, fill the longer text.
            string body = _moved + _merged + _dropped == 0 && newKeys.Count == 0
                ? string.Format(Loc.ConfigSameBody, "1.2.8", from)
                : string.Format(Loc.ConfigRebuiltBody, "1.2.8", from, sb, _backup.Length > 0 ? _backup : "-");
            // Newlines become spaces so the summary stays on one log line.
            Plugin.Log.LogInfo("Config converted from '" + _oldVersion + "': " + sb.ToString().Replace('\n', ' '));
            NoticeModal.Show(Loc.ConfigRebuiltTitle, body);
        }

        // Sample of the note, with made-up lists, for the dev console.
        public static void Preview()
        {
            var sb = new StringBuilder(256);
            Section(sb, Loc.ConfigListRenamed, new List<string>
            {
                "[General] Scale → [Interface] Scale",
                "[Ore] Detect → [Map] OreDetect",
            });
            Section(sb, Loc.ConfigListMerged, new List<string>
            {
                "[Crafting] SmelterFeed + [Crafting] SmelterFuel → [Automation] Smelters",
            });
            Section(sb, Loc.ConfigListRemoved, new List<string>
            {
                "[Crafting] OldKey",
            });
            Section(sb, Loc.ConfigListNew, new List<string>
            {
                "[Interface] MenuClickClose",
            });

            NoticeModal.Show(Loc.ConfigRebuiltTitle, string.Format(Loc.ConfigRebuiltBody,
                "1.2.8", "1.1.9", sb, "talmeVik.valheim.ui.1.1.9.bak"));
        }

        // Adds a titled list to the note, at most ten lines and a count of the rest.
        private static void Section(StringBuilder sb, string title, List<string> items)
        {
            if (items.Count == 0)
                return;
            sb.Append(title).Append(" (").Append(items.Count).Append("):\n");
            for (int i = 0; i < items.Count && i < 10; i++)
                sb.Append(items[i]).Append('\n');
            if (items.Count > 10)
                sb.Append(string.Format(Loc.ConfigListMore, items.Count - 10)).Append('\n');
            sb.Append('\n');

        }

        /// <summary>
        /// The file Run worked on; ShowPending reads its bound keys, and while this is null no new
        /// settings are listed.
        /// </summary>
        private static ConfigFile _cfg;
    }
}
