/*
 * Saves, loads, shares and builds HUD profiles as flat maps from "Section/Key" to serialized
 * config text, limited to the whole sections and single keys listed in Sections and Extra. Capture
 * reads the live config into such a map, and Apply writes a map back, optionally resetting every
 * covered entry to its default first. Maps are stored on disk in a line-based key=value format
 * through Text and Parse. They are shared as codes, either gzipped base64 text behind Prefix or a
 * form built by ProfileCode from only the non-default values. The built-in presets are assembled
 * in code by small helpers that write Layout and Sizes keys.
 */
using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text; using BepInEx.Configuration; using UnityEngine;
namespace LanlaNia.Core
{
    public static class Profiles
    {
        /// <summary>
        /// Config sections that are taken into a profile as a whole; every key under them counts.
        /// </summary>
        static readonly string[] Sections = { "Layout","TimeWind","Elements","Sizes","ModLook" };
        /// <summary>
        /// Individual settings from other sections, matched against the full "Section/Key" id, so
        /// other keys in these sections stay out of profiles.
        /// </summary>
        static readonly string[] Extra = { "Interface/Scale","Interface/Transparency","Map/MinimapShape","Map/MinimapAnimation","Map/MinimapCoordinates","Map/HideMinimap","Map/MinimapCone","HUD/StatusRight","HUD/StatusSplit","HUD/StatusTimers","HUD/StatusIcons","HUD/StatusIconSize","HUD/StatusIconsWide","Map/RealClock","HUD/QuickSlots","HUD/ActionSlots","HUD/HideEmptySlots","HUD/EnemyNames","HUD/EnemyNameScale","HUD/EnemyNameBack","HUD/EnemyNameDecor","HUD/EnemyCompact","HUD/HealthInside","HUD/MaxStars","HUD/EnemyStarAlign","HUD/StaminaCapacity","HUD/EitrCapacity","HUD/HealthCapacity","HUD/EditorNoLimits" };
        /// <summary>
        /// Profile files live in a fixed subfolder of the BepInEx config directory; Saved returns
        /// an empty list if it does not exist, and Save creates it on demand.
        /// </summary>
        public static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "TalmeVik-UI", "profiles"); } }
        /// <summary>
        /// Builds the profile key for a config entry, e.g. section "Layout" and key "HealthX" give
        /// "Layout/HealthX", the form used in every map and file line.
        /// </summary>
        static string Id(ConfigDefinition d) { return d.Section + "/" + d.Key; }
        /// <summary>
        /// An entry qualifies if its section is one of Sections or its full id appears in Extra.
        /// </summary>
        static bool Wanted(ConfigDefinition d)
        {
            for (int i = 0; i < Sections.Length; i++) if (d.Section == Sections[i]) return true;
            return System.Array.IndexOf(Extra, Id(d)) >= 0;
        }
        /// <summary>
        /// Lists the qualifying entries in the config file's own enumeration order, or an empty
        /// list when the config is not loaded yet, so the callers then do nothing.
        /// </summary>
        static List<ConfigEntryBase> Entries()
        {
            List<ConfigEntryBase> l = new List<ConfigEntryBase>(600);
            if (Prefs.Cfg == null) return l;
            foreach (KeyValuePair<ConfigDefinition,ConfigEntryBase> kv in Prefs.Cfg) if (Wanted(kv.Key)) l.Add(kv.Value);
            return l;
        }
        /// <summary>
        /// Snapshot of the current values as their serialized strings, keyed by profile id.
        /// </summary>
        public static Dictionary<string,string> Capture()
        {
            Dictionary<string,string> v = new Dictionary<string,string>(600);
            foreach (ConfigEntryBase e in Entries()) v[Id(e.Definition)] = e.GetSerializedValue();
            return v;
        }
        /// <summary>
        /// Returns how many values were set from the map; keys without a matching qualifying entry
        /// are ignored. With fromDefaults every qualifying entry is first reset, so settings the
        /// map lacks end at their default instead of keeping the current value.
        /// </summary>
        public static int Apply(Dictionary<string,string> values, bool fromDefaults)
        {
            ConfigFile cfg = Prefs.Cfg; if (cfg == null) return 0;
            // Auto-save is switched off so the many sets do not each write the file; the finally
            // block restores the old flag and saves once, even if the loop throws.
            bool hold = cfg.SaveOnConfigSet; int n = 0; cfg.SaveOnConfigSet = false;
            try
            {
                foreach (ConfigEntryBase e in Entries())
                {
                    if (fromDefaults) e.BoxedValue = e.DefaultValue;
                    string text;
                    // Null values and values over 300 characters are skipped and not counted.
                    if (values.TryGetValue(Id(e.Definition), out text) && text != null && text.Length <= 300)
                    {
                        // A value that fails to parse for the entry's type is dropped silently and
                        // leaves the entry as it was, which is the default when fromDefaults is
                        // set.
                        try { e.SetSerializedValue(text); n++; } catch {}
                    }
                }
            }
            finally { cfg.SaveOnConfigSet = hold; cfg.Save(); }
            // Bumped only after a successful pass; an unloaded config returns 0 without touching
            // the version.
            Prefs.Version++; return n;
        }
        /// <summary>
        /// Writes the header line, a name line, an optional author line and then one key=value line
        /// per entry. Keys are sorted ordinally so the same map always yields the same text. The
        /// name is written as given, while the author is clipped.
        /// </summary>
        public static string Text(string name, Dictionary<string,string> values, string author = null)
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.Append("TalmeVik UI interface 1\n").Append("name=").Append(name).Append('\n');
            if (!string.IsNullOrEmpty(author)) sb.Append("author=").Append(Clip(author)).Append('\n');
            List<string> keys = new List<string>(values.Keys); keys.Sort(System.StringComparer.Ordinal);
            // Line breaks inside values become spaces, since Parse reads one entry per line.
            for (int i = 0; i < keys.Count; i++) sb.Append(keys[i]).Append('=').Append(values[keys[i]].Replace("\n", " ")).Append('\n');
            return sb.ToString();
        }
        /// <summary>
        /// Normalises short labels: null becomes empty, CR and LF become spaces, the ends are
        /// trimmed and at most 40 characters remain.
        /// </summary>
        public static string Clip(string s)
        {
            s = (s ?? "").Replace("\n"," ").Replace("\r"," ").Trim();
            return s.Length > 40 ? s.Substring(0, 40) : s;
        }
        public static bool Parse(string text, out string name, out Dictionary<string,string> values)
        {
            string author;
            return Parse(text, out name, out author, out values);
        }
        /// <summary>
        /// Only the header's leading words are checked, so the number after them is not. Each later
        /// line is split at its first '=', so a value may itself contain '='. Lines with no '=' or
        /// with '=' first are skipped, and a repeated key keeps its last value.
        /// </summary>
        public static bool Parse(string text, out string name, out string author, out Dictionary<string,string> values)
        {
            name = ""; author = ""; values = new Dictionary<string,string>(600);
            // Empty text or text over 400000 characters is rejected before splitting.
            if (string.IsNullOrEmpty(text) || text.Length > 400000) return false;
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length < 2 || !lines[0].StartsWith("TalmeVik UI interface", System.StringComparison.Ordinal)) return false;
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                string k = lines[i].Substring(0, eq), v = lines[i].Substring(eq + 1);
                // The name is capped at 60 characters; the author goes through Clip and so is
                // capped at 40.
                if (k == "name") name = v.Length > 60 ? v.Substring(0, 60) : v;
                else if (k == "author") author = Clip(v);
                else if (k.IndexOf('/') > 0 && values.Count < 6000) values[k] = v;
            }
            // A file holding only name or author lines counts as a failure.
            return values.Count > 0;
        }
        /// <summary>
        /// Keeps only the keys of the map that belong to a qualifying entry and whose text differs
        /// from that entry's default written in TOML form. The comparison is plain string equality,
        /// so "1.0" against a default written as "1" counts as changed. If the default cannot be
        /// converted, the value is kept.
        /// </summary>
        public static Dictionary<string,string> Changed(Dictionary<string,string> values)
        {
            Dictionary<string,string> out_ = new Dictionary<string,string>(64);
            foreach (ConfigEntryBase entry in Entries())
            {
                string key = Id(entry.Definition), value;
                if (!values.TryGetValue(key, out value)) continue;
                string def;
                try { def = BepInEx.Configuration.TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType); }
                catch { def = null; }
                if (def == null || value != def) out_[key] = value;
            }
            return out_;
        }
        /// <summary>
        /// The name and author are clipped, and only the changed values are passed along with the
        /// preset bases and titles that ProfileCode.Decode is also given.
        /// </summary>
        public static string Encode(string name, Dictionary<string,string> values, string author = null)
        {
            return ProfileCode.Encode(Clip(name), Clip(author), Changed(values), Bases(), Titles());
        }
        /// <summary>
        /// Index 0 is an empty base; index i+1 holds the non-default part of PresetIds[i], so
        /// positions line up with Titles and with the order of PresetIds.
        /// </summary>
        static List<Dictionary<string,string>> Bases()
        {
            List<Dictionary<string,string>> list = new List<Dictionary<string,string>>(PresetIds.Length + 1);
            list.Add(new Dictionary<string,string>());
            for (int i = 0; i < PresetIds.Length; i++) list.Add(Changed(Preset(PresetIds[i])));
            return list;
        }
        /// <summary>
        /// Parallel to Bases: a null title at index 0, then each preset's localised title.
        /// </summary>
        static List<string> Titles()
        {
            List<string> list = new List<string>(PresetIds.Length + 1);
            list.Add(null);
            for (int i = 0; i < PresetIds.Length; i++) list.Add(Title(PresetIds[i]));
            return list;
        }
        /// <summary>
        /// Any unknown id, including "original", gets the original preset's title.
        /// </summary>
        public static string Title(string id)
        {
            switch (id)
            {
                case "saga": return Loc.HudPresetSaga;
                case "souls": return Loc.HudPresetSouls;
                case "raid": return Loc.HudPresetRaid;
                case "orbs": return Loc.HudPresetOrbs;
                case "blocks": return Loc.HudPresetBlocks;
                case "survivor": return Loc.HudPresetSurvivor;
                case "wilds": return Loc.HudPresetWilds;
                default: return Loc.HudPresetOriginal;
            }
        }
        public static bool Decode(string code, out string name, out Dictionary<string,string> values)
        {
            string author;
            return Decode(code, out name, out author, out values);
        }
        public static bool Decode(string code, out string name, out string author, out Dictionary<string,string> values)
        {
            bool newer;
            return Decode(code, out name, out author, out values, out newer);
        }
        /// <summary>
        /// Accepts two formats. A code starting with 'S' that is not the Prefix form goes to
        /// ProfileCode, along with the bases, titles and the names of the current profile keys.
        /// Only that path can set newer. Leading and trailing whitespace is ignored, and an empty
        /// or null code returns false.
        /// </summary>
        public static bool Decode(string code, out string name, out string author, out Dictionary<string,string> values, out bool newer)
        {
            newer = false; name = ""; author = ""; values = null;
            code = (code ?? "").Trim();
            // Prefix itself starts with 'S', so the second test is what sends Prefix codes to the
            // gzip branch below.
            if (code.Length > 0 && code[0] == 'S' && !code.StartsWith(Prefix, System.StringComparison.Ordinal))
            {
                if (!ProfileCode.Decode(code, Bases(), Titles(), ProfileCode.Names(Capture().Keys), out name, out author, out values, out newer)) return false;
                // The same caps as Parse: 60 characters for the name, Clip for the author.
                name = name.Length > 60 ? name.Substring(0, 60) : name;
                author = Clip(author);
                return true;
            }
            // Prefix codes over 200000 characters are refused before any decoding.
            if (!code.StartsWith(Prefix, System.StringComparison.Ordinal) || code.Length > 200000) return false;
            try
            {
                // Maps the URL-safe alphabet back to standard base64; both '_' and '.' become '/'.
                string b64 = code.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/').Replace('.', '/');
                // Restores the stripped '=' padding to a multiple of four, e.g. length 10 gives (4
                // - 2) % 4 = 2 and pads to 12, while length 12 adds nothing.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using (MemoryStream src = new MemoryStream(System.Convert.FromBase64String(b64)))
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
                {
                    // The unpacked text gets the same length limit as Parse and is then read as a
                    // profile file.
                    string text = reader.ReadToEnd();
                    return text.Length > 0 && text.Length <= 400000 && Parse(text, out name, out author, out values);
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Turns a display name into a file name by keeping only letters, digits, spaces, '-' and
        /// '_', which removes dots and path separators. The result is trimmed, cut to 40 and
        /// trimmed again, e.g. "My/HUD v2.0" becomes "MyHUD v20". An empty result makes Save
        /// refuse.
        /// </summary>
        public static string Safe(string name)
        {
            StringBuilder sb = new StringBuilder(); string t = (name ?? "").Trim();
            for (int i = 0; i < t.Length; i++) { char c = t[i]; if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') sb.Append(c); }
            t = sb.ToString().Trim(); return t.Length <= 40 ? t : t.Substring(0, 40).Trim();
        }
        /// <summary>
        /// Returns file names without the extension, sorted ignoring case. A failing directory read
        /// yields whatever was collected so far.
        /// </summary>
        public static List<string> Saved()
        {
            List<string> names = new List<string>(16);
            try { if (Directory.Exists(Dir)) foreach (string path in Directory.GetFiles(Dir, "*" + Ext)) names.Add(Path.GetFileNameWithoutExtension(path)); }
            catch {}
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names;
        }
        /// <summary>
        /// Overwrites any file with the same safe name and writes UTF-8 without a byte order mark.
        /// The file's name line carries the sanitised name, not the one passed in.
        /// </summary>
        public static bool Save(string name, Dictionary<string,string> values, string author = null)
        {
            name = Safe(name); if (name.Length == 0) return false;
            try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, name + Ext), Text(name, values, author), new UTF8Encoding(false)); return true; }
            catch { return false; }
        }
        /// <summary>
        /// The name stored inside the file is discarded. A missing file, a read error or a failed
        /// Parse all return false, and values may then be null.
        /// </summary>
        public static bool Load(string name, out Dictionary<string,string> values)
        {
            values = null;
            try { string path = Path.Combine(Dir, Safe(name) + Ext); string n; return File.Exists(path) && Parse(File.ReadAllText(path), out n, out values); }
            catch { return false; }
        }
        /// <summary>
        /// Reads only the first four lines. Text puts the author on the third line after the header
        /// and name, so a longer scan is not needed. Returns "" when there is no file, no author
        /// line or an error.
        /// </summary>
        public static string AuthorOf(string name)
        {
            try
            {
                string path = Path.Combine(Dir, Safe(name) + Ext);
                if (!File.Exists(path)) return "";
                using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
                {
                    for (int i = 0; i < 4; i++)
                    {
                        string line = reader.ReadLine();
                        if (line == null) break;
                        if (line.StartsWith("author=", System.StringComparison.Ordinal)) return Clip(line.Substring(7));
                    }
                }
            }
            catch {}
            return "";
        }
        /// <summary>
        /// A non-empty configured author wins; otherwise the current character's name is used.
        /// </summary>
        public static string Me()
        {
            string explicitAuthor = Prefs.HudAuthor != null ? Clip(Prefs.HudAuthor.Value) : "";
            return explicitAuthor.Length > 0 ? explicitAuthor : Character();
        }
        /// <summary>
        /// The Unity boolean check treats a destroyed player object as absent. The code then falls
        /// back to the active game's player profile name, and returns "" if neither is available.
        /// </summary>
        public static string Character()
        {
            Player p = Player.m_localPlayer;
            if (p) return Clip(p.GetPlayerName());
            PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            return profile == null ? "" : Clip(profile.GetName());
        }
        /// <summary>
        /// Deletes the file for the sanitised name; a missing file or a failed delete is ignored.
        /// </summary>
        public static void Delete(string name)
        {
            try { string path = Path.Combine(Dir, Safe(name) + Ext); if (File.Exists(path)) File.Delete(path); }
            catch {}
        }
        /// <summary>
        /// Picks a free save name by appending " 2", " 3" and so on. For example, "HUD" with "HUD"
        /// and "HUD 2" already saved yields "HUD 3". An empty safe name falls back to "Interface".
        /// </summary>
        public static string Unique(string name)
        {
            name = Safe(name); if (name.Length == 0) name = "Interface";
            List<string> taken = Saved(); string result = name; int n = 2;
            // Names are compared ignoring case, as file names may be, and the base is cut so the
            // suffixed name stays within 40 characters.
            while (taken.Exists(t => string.Equals(t, result, System.StringComparison.OrdinalIgnoreCase)))
            {
                string suffix = " " + n.ToString(CultureInfo.InvariantCulture);
                result = (name.Length + suffix.Length > 40 ? name.Substring(0, 40 - suffix.Length).Trim() : name) + suffix; n++;
            }
            return result;
        }
        /// <summary>
        /// Marks share codes in the gzip format; its leading 'S' matters to the branch test in
        /// Decode.
        /// </summary>
        public const string Prefix = "SLUI1-";
        public const string Ext = ".slui";
        public const string Author = "talmeVik";
        /// <summary>
        /// Written as Interface/Scale in every preset, and reused as an element size in Souls and
        /// Wilds.
        /// </summary>
        public const float Scale = 0.8f;
        /// <summary>
        /// The position of each id sets its index in Bases and Titles, shifted by one for the empty
        /// base.
        /// </summary>
        public static readonly string[] PresetIds = { "original","saga","souls","raid","orbs","blocks","survivor","wilds" };
        /// <summary>
        /// Element names that form Layout keys as "Layout/" + name + suffix; All applies one suffix
        /// to every element here.
        /// </summary>
        static readonly string[] HudKeys = { "Minimap","WorldInfo","StatusEffects","Health","Food","GuardianPower","Abilities","Stamina","Eitr","Adrenaline","ActionBar","Hotbar","HotbarFood","HotbarActions","HotbarQuiver","Crosshair","HoverCard","KeyHints","Weight","Notifications","BuildPanel","CenterIndicators","DebugStatus","Compass","BossBars","ShipHud","ShipWind" };
        /// <summary>
        /// Cells are the hotbar-type groups and Circles the round elements, each styled together by
        /// several presets.
        /// </summary>
        static readonly string[] Cells = { "Hotbar","HotbarFood","HotbarActions","HotbarQuiver" }, Circles = { "Food","GuardianPower","Abilities" };
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale, e.g.
        /// 0.85f is written "0.85".
        /// </summary>
        static string F(float v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// For example, L(d,"Health","Variant",1f) stores "Layout/HealthVariant" as "1".
        /// </summary>
        static void L(Dictionary<string,string> d, string key, string suffix, string value) { d["Layout/" + key + suffix] = value; }
        static void L(Dictionary<string,string> d, string key, string suffix, float value) { L(d, key, suffix, F(value)); }
        static void All(Dictionary<string,string> d, string[] keys, string suffix, string value) { for (int i = 0; i < keys.Length; i++) L(d, keys[i], suffix, value); }
        /// <summary>
        /// Places an element by X and Y and stores its GrowFrom value as a whole number.
        /// </summary>
        static void At(Dictionary<string,string> d, string key, float x, float y, int grow) { L(d, key, "X", x); L(d, key, "Y", y); L(d, key, "GrowFrom", (float)grow); }
        /// <summary>
        /// Anchors an element to another element by side, alignment and gap instead of fixed
        /// coordinates.
        /// </summary>
        static void Glue(Dictionary<string,string> d, string key, string to, string side, string align, float gap)
        { L(d, key, "AttachedTo", to); L(d, key, "AttachSide", side); L(d, key, "AttachAlign", align); L(d, key, "AttachGap", gap); }
        /// <summary>
        /// Writes the five bar settings at once, with ticks as the text "true" or "false".
        /// </summary>
        static void Bar(Dictionary<string,string> d, string key, int variant, float thick, float length, int readout, bool ticks)
        { L(d, key, "Variant", (float)variant); L(d, key, "Thickness", thick); L(d, key, "FixedLength", length); L(d, key, "Readout", (float)readout); L(d, key, "Ticks", ticks ? "true" : "false"); }
        static void Size(Dictionary<string,string> d, string key, float k) { d["Sizes/" + key] = F(k); }
        static void Sizes(Dictionary<string,string> d, string[] keys, float k) { for (int i = 0; i < keys.Length; i++) Size(d, keys[i], k); }
        /// <summary>
        /// Sets only a few Layout variants plus time and weight options; every other setting is
        /// left at its default by ApplyPreset.
        /// </summary>
        static void Original(Dictionary<string,string> d)
        {
            L(d,"Health","Variant",1f); L(d,"Stamina","Variant",1f); L(d,"Eitr","Variant",1f); L(d,"Adrenaline","Variant",1f);
            L(d,"Notifications","Variant",1f); d["TimeWind/Shape"]="1"; d["Elements/Weight"]="true"; Glue(d,"Weight","WorldInfo","Below","End",10f); d["HUD/EnemyNameBack"]="true";
        }
        /// <summary>
        /// Hides the minimap and world info. Health is placed by coordinates, with Eitr glued to
        /// its left, Stamina to its right, Adrenaline above Stamina and the action bar above
        /// Health. Food is placed by coordinates, with GuardianPower and Abilities chained to its
        /// right.
        /// </summary>
        static void Saga(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#1E2124"); d["Map/HideMinimap"]="true"; d["Elements/WorldInfoHidden"]="true"; L(d,"Compass","Variant",2f); Size(d,"Compass",1.15f);
            L(d,"Health","Rotation",90f); Bar(d,"Health",3,12f,320f,3,false); At(d,"Health",0.5f,0.052f,1); L(d,"Health","IdleHide","true"); L(d,"Health","IdleSeconds",4f);
            Bar(d,"Eitr",3,12f,260f,3,false); Glue(d,"Eitr","Health","Left","Center",36f);
            Bar(d,"Stamina",3,12f,260f,3,false); Glue(d,"Stamina","Health","Right","Center",36f);
            Bar(d,"Adrenaline",3,8f,260f,3,false); Glue(d,"Adrenaline","Stamina","Above","Center",8f); Glue(d,"ActionBar","Health","Above","Center",18f);
            At(d,"Food",0.0375f,0.120f,0); Glue(d,"GuardianPower","Food","Right","End",14f); Glue(d,"Abilities","GuardianPower","Right","End",14f);
            Sizes(d,Cells,0.85f); All(d,Cells,"HideEmpty","true");
            L(d,"Crosshair","Variant",4f); L(d,"KeyHints","Variant",1f); L(d,"KeyHints","Background",0f); L(d,"Notifications","Variant",2f); L(d,"StatusEffects","Variant",1f); L(d,"BossBars","Variant",2f);
            d["HUD/EnemyCompact"]="true"; d["HUD/EnemyNameDecor"]="false";
        }
        /// <summary>
        /// Health is placed by coordinates and Eitr, Stamina and Adrenaline hang below it in a
        /// chain with 6-unit gaps. The hotbar group is anchored on Hotbar, and Food sits above
        /// HotbarActions with the other round elements chained after it.
        /// </summary>
        static void Souls(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#141210"); All(d,Cells,"Variant","2"); All(d,Circles,"Variant","2"); L(d,"Health","Rotation",90f);
            Bar(d,"Health",2,14f,380f,3,false); L(d,"Health","AccentColor","#A8322B"); At(d,"Health",0.025f,0.952f,2);
            Bar(d,"Eitr",2,12f,300f,3,false); L(d,"Eitr","AccentColor","#3F6FD8"); L(d,"Eitr","IdleHide","false"); Glue(d,"Eitr","Health","Below","Start",6f);
            Bar(d,"Stamina",2,12f,300f,3,false); L(d,"Stamina","AccentColor","#4E9A3A"); L(d,"Stamina","IdleHide","false"); L(d,"Stamina","WhenOut",1f); Glue(d,"Stamina","Eitr","Below","Start",6f);
            Bar(d,"Adrenaline",2,8f,220f,3,false); Glue(d,"Adrenaline","Stamina","Below","Start",6f);
            d["HUD/StatusIcons"]="true"; d["HUD/StatusIconsWide"]="true"; d["HUD/StatusIconSize"]="28"; d["HUD/StatusSplit"]="false";
            At(d,"StatusEffects",0.082f,0.867f,0); At(d,"Notifications",0.108f,0.68f,0); Sizes(d,Cells,0.85f); At(d,"Hotbar",0.025f,0.06f,2);
            Glue(d,"HotbarFood","Hotbar","Right","Center",12f); Glue(d,"HotbarActions","Hotbar","Above","Start",10f); Glue(d,"HotbarQuiver","HotbarActions","Right","Center",10f);
            Glue(d,"Food","HotbarActions","Above","Start",14f); Glue(d,"GuardianPower","Food","Right","End",14f); Glue(d,"Abilities","GuardianPower","Right","End",14f);
            d["Map/MinimapShape"]="Sharp"; Size(d,"Minimap",Scale); Size(d,"WorldInfo",0.9f); d["TimeWind/Shape"]="2"; L(d,"WorldInfo","Variant",1f); L(d,"Compass","Variant",2f);
            L(d,"BossBars","Variant",1f); Size(d,"BossBars",1.2f); At(d,"BossBars",0.5f,0.2f,1); L(d,"Crosshair","Variant",1f); L(d,"KeyHints","Variant",1f); L(d,"Notifications","Variant",2f);
            d["HUD/EnemyCompact"]="true"; d["HUD/EnemyNameDecor"]="false";
        }
        /// <summary>
        /// Hotbar is the anchor for the other cell groups and the action bar. A Health, Eitr,
        /// Stamina, Adrenaline stack uses 4-unit gaps, and the round elements run to the right of
        /// Health.
        /// </summary>
        static void Raid(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#1C2333"); All(d,Cells,"Variant","2");
            At(d,"Hotbar",0.5f,0.045f,1); Glue(d,"HotbarActions","Hotbar","Above","Center",8f); Glue(d,"HotbarFood","Hotbar","Right","Center",12f); Glue(d,"HotbarQuiver","Hotbar","Left","Center",12f); Glue(d,"ActionBar","HotbarActions","Above","Center",14f);
            L(d,"Health","Rotation",90f); Bar(d,"Health",0,22f,260f,1,false); L(d,"Health","AccentColor","#3FBF3F"); At(d,"Health",0.020f,0.955f,2);
            Bar(d,"Eitr",0,14f,260f,1,false); L(d,"Eitr","AccentColor","#2F6BFF"); L(d,"Eitr","IdleHide","false"); Glue(d,"Eitr","Health","Below","Start",4f);
            Bar(d,"Stamina",0,14f,260f,1,false); L(d,"Stamina","AccentColor","#E8C547"); L(d,"Stamina","IdleHide","false"); Glue(d,"Stamina","Eitr","Below","Start",4f);
            Bar(d,"Adrenaline",0,8f,260f,3,false); L(d,"Adrenaline","AccentColor","#C0392B"); Glue(d,"Adrenaline","Stamina","Below","Start",4f); Glue(d,"Food","Health","Right","Start",16f); Glue(d,"GuardianPower","Food","Right","Start",14f); Glue(d,"Abilities","GuardianPower","Right","Start",14f);
            d["HUD/StatusRight"]="true"; d["HUD/StatusIcons"]="true"; d["HUD/StatusIconsWide"]="true"; d["HUD/StatusIconSize"]="32";
            At(d,"Notifications",0.103f,0.690f,0); L(d,"Notifications","Variant",1f); d["HUD/EnemyNameBack"]="true"; d["HUD/EnemyNameScale"]="0.9";
        }
        /// <summary>
        /// Health and Eitr become rings scaled by 1.35 on either side of the hotbar. Thin Stamina
        /// and Adrenaline bars stack above the hotbar, with Food beside Health and GuardianPower
        /// beside Eitr.
        /// </summary>
        static void Orbs(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#24130F"); All(d,Cells,"Variant","2"); At(d,"Hotbar",0.5f,0.045f,1);
            Glue(d,"HotbarActions","Hotbar","Above","Start",8f); Glue(d,"HotbarFood","Hotbar","Above","End",8f); Glue(d,"HotbarQuiver","HotbarActions","Right","Center",10f);
            L(d,"Health","Style","Ring"); L(d,"Health","AccentColor","#C0281E"); Size(d,"Health",1.35f); Glue(d,"Health","Hotbar","Left","End",24f);
            L(d,"Eitr","Style","Ring"); L(d,"Eitr","AccentColor","#2A5BD7"); L(d,"Eitr","IdleHide","false"); Size(d,"Eitr",1.35f); Glue(d,"Eitr","Hotbar","Right","End",24f);
            Bar(d,"Stamina",1,8f,300f,3,false); Glue(d,"Stamina","Hotbar","Above","Center",72f); Bar(d,"Adrenaline",1,6f,300f,3,false); Glue(d,"Adrenaline","Stamina","Above","Center",6f); Glue(d,"ActionBar","Adrenaline","Above","Center",10f);
            Glue(d,"Food","Health","Left","End",14f); Glue(d,"GuardianPower","Eitr","Right","End",14f); Glue(d,"Abilities","GuardianPower","Right","End",14f);
            d["HUD/StatusIcons"]="true"; d["HUD/StatusIconsWide"]="true"; At(d,"StatusEffects",0.074f,0.956f,0); At(d,"Notifications",0.100f,0.883f,0);
            d["Map/MinimapShape"]="Soft"; L(d,"WorldInfo","Variant",1f); L(d,"Compass","Variant",2f); L(d,"Crosshair","Variant",1f); L(d,"Crosshair","Opacity",0.7f); L(d,"Notifications","Variant",1f);
        }
        /// <summary>
        /// All four bars use variant 2 with ticks on. Health and Stamina sit above the two ends of
        /// the hotbar, with Adrenaline and Eitr stacked on them. Interface transparency is also
        /// set.
        /// </summary>
        static void Blocks(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#3A3A3A"); All(d,Cells,"Variant","2"); All(d,Circles,"Variant","2"); d["Interface/Transparency"]="0.15";
            At(d,"Hotbar",0.5f,0.040f,1); Glue(d,"HotbarFood","Hotbar","Left","Center",16f); Glue(d,"HotbarActions","Hotbar","Right","Center",16f); Glue(d,"HotbarQuiver","HotbarActions","Above","Start",8f);
            L(d,"Health","Rotation",90f); Bar(d,"Health",2,14f,236f,3,true); Glue(d,"Health","Hotbar","Above","Start",12f);
            Bar(d,"Stamina",2,14f,236f,3,true); L(d,"Stamina","IdleHide","false"); Glue(d,"Stamina","Hotbar","Above","End",12f);
            Bar(d,"Eitr",2,10f,236f,3,true); Glue(d,"Eitr","Stamina","Above","End",6f); Bar(d,"Adrenaline",2,10f,236f,3,true); Glue(d,"Adrenaline","Health","Above","Start",6f); Glue(d,"ActionBar","Hotbar","Above","Center",56f);
            Glue(d,"Food","HotbarFood","Left","End",20f); Glue(d,"GuardianPower","HotbarActions","Right","End",16f); Glue(d,"Abilities","GuardianPower","Right","End",14f);
            d["HUD/StatusRight"]="true"; d["HUD/StatusIcons"]="true"; d["HUD/StatusIconsWide"]="true"; At(d,"Notifications",0.100f,0.960f,0);
            d["Map/MinimapShape"]="Square"; d["TimeWind/Shape"]="2"; L(d,"Compass","Variant",3f); L(d,"Crosshair","Variant",2f); L(d,"KeyHints","Variant",1f); d["HUD/EnemyCompact"]="true";
        }

        /// <summary>
        /// Health is placed by coordinates and Stamina, Eitr, Adrenaline, Weight and KeyHints stack
        /// upward from it, all end-aligned. The round elements run to the left of Health.
        /// </summary>
        static void Survivor(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#1E1E1C"); L(d,"Health","Rotation",90f);
            Bar(d,"Health",0,20f,240f,1,false); L(d,"Health","ReadoutAlign","Start"); L(d,"Health","AccentColor","#7FB342"); At(d,"Health",0.983f,0.041f,3);
            Bar(d,"Stamina",0,18f,240f,1,false); L(d,"Stamina","ReadoutAlign","Start"); L(d,"Stamina","AccentColor","#E5A23A"); L(d,"Stamina","IdleHide","false"); Glue(d,"Stamina","Health","Above","End",6f);
            Bar(d,"Eitr",0,18f,240f,1,false); L(d,"Eitr","ReadoutAlign","Start"); L(d,"Eitr","AccentColor","#4FA3E0"); Glue(d,"Eitr","Stamina","Above","End",6f);
            Bar(d,"Adrenaline",0,12f,240f,3,false); Glue(d,"Adrenaline","Eitr","Above","End",6f);
            d["Elements/Weight"]="true"; L(d,"Weight","Variant",1f); Glue(d,"Weight","Adrenaline","Above","End",10f); Glue(d,"KeyHints","Weight","Above","End",14f);
            Glue(d,"Food","Health","Left","End",16f); Glue(d,"GuardianPower","Food","Left","End",14f); Glue(d,"Abilities","GuardianPower","Left","End",14f);
            At(d,"Hotbar",0.5f,0.045f,1); Glue(d,"HotbarFood","Hotbar","Right","Center",12f); Glue(d,"HotbarActions","Hotbar","Above","Start",8f); Glue(d,"HotbarQuiver","HotbarActions","Right","Center",10f); Glue(d,"ActionBar","Hotbar","Above","Center",64f);
            d["HUD/StatusIcons"]="true"; d["HUD/StatusIconsWide"]="true"; At(d,"StatusEffects",0.074f,0.956f,0); At(d,"Notifications",0.100f,0.893f,0);
            d["Map/MinimapShape"]="Square"; Size(d,"Minimap",0.9f); L(d,"Compass","Variant",1f); L(d,"Crosshair","Variant",1f);
        }
        /// <summary>
        /// Health, Stamina, Eitr and Adrenaline are rings, with Eitr and Adrenaline hanging below
        /// Stamina at size 0.65. World info and key hints stack above the minimap.
        /// </summary>
        static void Wilds(Dictionary<string,string> d)
        {
            All(d,HudKeys,"PanelColor","#0F1B22"); All(d,HudKeys,"Background",".8"); L(d,"Health","Style","Ring"); At(d,"Health",0.0375f,0.933f,1);
            Glue(d,"Food","Health","Right","Start",14f); Glue(d,"GuardianPower","Food","Right","Start",14f); Glue(d,"Abilities","GuardianPower","Right","Start",14f);
            L(d,"Stamina","Style","Ring"); L(d,"Stamina","AccentColor","#6CCB4E"); Size(d,"Stamina",Scale); At(d,"Stamina",0.565f,0.56f,1);
            L(d,"Eitr","Style","Ring"); Size(d,"Eitr",0.65f); Glue(d,"Eitr","Stamina","Below","Center",6f);
            L(d,"Adrenaline","Style","Ring"); Size(d,"Adrenaline",0.65f); Glue(d,"Adrenaline","Eitr","Below","Center",6f);
            Sizes(d,Cells,Scale); All(d,Cells,"HideEmpty","true"); At(d,"Hotbar",0.020f,0.050f,2); Glue(d,"HotbarFood","Hotbar","Right","Center",10f); Glue(d,"HotbarActions","Hotbar","Above","Start",8f); Glue(d,"HotbarQuiver","HotbarActions","Right","Center",10f);
            d["Map/MinimapShape"]="Soft"; Size(d,"Minimap",0.9f); At(d,"Minimap",0.981f,0.117f,3); L(d,"Minimap","AccentColor","#5FE3E0"); Glue(d,"WorldInfo","Minimap","Above","End",10f); Glue(d,"KeyHints","WorldInfo","Above","End",14f); d["TimeWind/Shape"]="1"; L(d,"StatusEffects","Variant",1f);
            At(d,"StatusEffects",0.074f,0.859f,0); At(d,"Notifications",0.100f,0.611f,0); L(d,"Notifications","Variant",2f); L(d,"Compass","Variant",2f); L(d,"Crosshair","Variant",1f);
        }

        /// <summary>
        /// Returns only the settings a preset sets, always including Interface/Scale; an unknown id
        /// builds the original preset. A fresh map is built on each call.
        /// </summary>
        public static Dictionary<string,string> Preset(string id)
        {
            Dictionary<string,string> d = new Dictionary<string,string>(400);
            d["Interface/Scale"] = F(Scale);
            switch (id)
            {
                case "saga": Saga(d); break;
                case "souls": Souls(d); break;
                case "raid": Raid(d); break;
                case "orbs": Orbs(d); break;
                case "blocks": Blocks(d); break;
                case "survivor": Survivor(d); break;
                case "wilds": Wilds(d); break;
                default: Original(d); break;
            }
            return d;
        }
        /// <summary>
        /// Resets every qualifying setting to its default before applying, so no earlier
        /// customisation survives outside what the preset sets.
        /// </summary>
        public static int ApplyPreset(string id) { return Apply(Preset(id), true); }
    }
}
