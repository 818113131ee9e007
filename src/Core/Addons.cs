using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Net;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Core;

// The registry of the add-ons this framework knows about. Each add-on registers itself by its
// exact plugin guid and states its options, its legend marks and any live status text as data.
public static class Addons
{
    public const string RadarGuid = "talmeVik.valheim.ui.radar";
    public const string RecycleGuid = "talmeVik.valheim.ui.recycle";

    public enum Kind { Switch, Slider, Choice }

    public delegate RectTransform MapHoverFn(Vector2 screen, out Func<Tip> tip);

    public struct Mark
    {
        public Sprite Sprite;
        public Color Color;
        public Sprite Icon;             // optional glyph on the dot
        public Color IconColor;
        public float Size;
        public Func<string> Label;
    }

    public sealed class Option
    {
        public Kind Kind;
        public Func<string> Label;
        public Func<bool> GetOn;  public Action<bool> SetOn;    // Switch
        public Func<float> Get;   public Action<float> Set;     // Slider
        public float Min, Max;
        public Func<float> MaxFn;                               // Slider: a maximum that varies
        public Func<float, string> Format;
        public Func<string[]> Choices;                          // Choice
        public Func<int> GetIdx;  public Action<int> SetIdx;
        public Func<bool> Enabled;
        public Func<string> Why;                                // reason the option is off
    }

    public sealed class Addon
    {
        public string Guid;             // the plugin guid of the DLL this addon talks to
        public string Name;
        public Func<string> Desc;       // short card text
        public Func<string> Note;       // optional live status line
        public string Thunderstore, Nexus, Hexium;
        public bool Official;
        public string Author;           // display only, author-stated

        // The file name of the DLL, or a predicate over the loaded plugins, for an add-on that is
        // not found under its plugin guid.
        public string Dll;
        public Func<PluginInfo, bool> Match;
        public bool Registered;

        public readonly List<Option> Options = new(4);
        public readonly List<Mark> Legend = new(8);

        // Cached from the last probe of the loaded plugins.
        private string _version, _path, _hash, _guid, _package;
        private int _probed = -1;

        // The id the DLL reports. An add-on matched by file name or predicate may carry another id
        // than Guid.
        public string PluginGuid
        {
            get { Probe(); return _guid ?? Guid; }
        }

        public bool Installed
        {
            get { Probe(); return _version != null; }
        }

        public string Version
        {
            get { Probe(); return _version; }
        }

        // The version in the package's manifest.json, or the plugin version when there is none.
        public string Package
        {
            get
            {
                Probe(); if (_path == null) return _version;
                // An empty string caches "no manifest found", so the directory walk is not
                // repeated until the next probe.
                if (_package == null) _package = PackageOf(_path) ?? "";
                return _package.Length > 0 ? _package : _version;
            }
        }

        // SHA-256 of the loaded DLL, computed on first use.
        public string Hash
        {
            get
            {
                // A failed read caches "" and is not retried until the plugins change, so the hash
                // may be empty while Installed is true.
                Probe(); if (_hash != null || _path == null) return _hash;
                try { using (var sha = System.Security.Cryptography.SHA256.Create()) _hash = Integrity.Hex(sha.ComputeHash(System.IO.File.ReadAllBytes(_path))); }
                catch { _hash = ""; }
                return _hash;
            }
        }

        private void Probe()
        {
            // Re-probes only when the count of loaded plugins changes, so the lookup runs again
            // after late loads and the cached hash and package are dropped with it.
            int n = Chainloader.PluginInfos.Count; if (n == _probed) return; _probed = n;
            PluginInfo p = null;
            // The exact guid wins; the file name and then the predicate are tried only when it is
            // absent, and the first plugin that fits is taken.
            if (Guid == null || !Chainloader.PluginInfos.TryGetValue(Guid, out p))
            {
                p = null;
                if (Dll != null || Match != null)
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        var it = kv.Value; if (it == null) continue;
                        if (Dll != null && string.Equals(System.IO.Path.GetFileNameWithoutExtension(it.Location), Dll, StringComparison.OrdinalIgnoreCase) || Match != null && Match(it)) { p = it; break; }
                    }
            }
            _version = p == null ? null : p.Metadata.Version.ToString(); _path = p == null ? null : p.Location; _guid = p == null ? null : p.Metadata.GUID; _hash = null; _package = null;
        }

        public Addon Switch(Func<string> label, ConfigEntry<bool> entry, Func<bool> enabled = null, Func<string> why = null)
            => Add(new Option { Kind = Kind.Switch, Label = label, GetOn = () => entry.Value, SetOn = v => entry.Value = v, Enabled = enabled, Why = why });

        public Addon Slider(Func<string> label, ConfigEntry<float> entry, float min, float max, Func<float, string> format,
                            Func<bool> enabled = null, Func<float> maxFn = null, Func<string> why = null)
            => Add(new Option { Kind = Kind.Slider, Label = label, Get = () => entry.Value, Set = v => entry.Value = v,
                                Min = min, Max = max, MaxFn = maxFn, Format = format, Enabled = enabled, Why = why });

        public Addon Choice(Func<string> label, Func<string[]> choices, Func<int> get, Action<int> set)
            => Add(new Option { Kind = Kind.Choice, Label = label, Choices = choices, GetIdx = get, SetIdx = set });

        public Addon Add(Option o)
        {
            // Any change to options, legend or notes bumps Stamp so that views built from this
            // data can tell they are stale.
            Options.Add(o); Stamp++; return this;
        }

        public Addon Marker(Sprite sprite, Color color, float size, Func<string> label, Sprite icon = null, Color iconColor = default)
        {
            Legend.Add(new Mark { Sprite = sprite, Color = color, Size = size, Label = label, Icon = icon, IconColor = iconColor });
            Stamp++; return this;
        }

        public Addon Notes(Func<string> note)
        {
            Note = note; Stamp++; return this;
        }
    }

    public static readonly List<Addon> All = new(4)
    {
        new Addon { Guid = RadarGuid, Name = "TalmeVik Radar", Desc = () => Loc.AddonRadarDesc,
                    Thunderstore = "https://thunderstore.io/c/valheim/p/talmeVik/TalmeVik_Radar/",
                    Hexium = "https://valheim.hexium.gg/mods/talmeVik/TalmeVik_Radar", Official = true },
        new Addon { Guid = RecycleGuid, Name = "TalmeVik Recycle", Desc = () => Loc.AddonRecycleDesc,
                    Thunderstore = "https://thunderstore.io/c/valheim/p/talmeVik/TalmeVik_Recycle/",
                    Hexium = "https://valheim.hexium.gg/mods/talmeVik/TalmeVik_Recycle", Official = true },
    };

    // One entry per installed add-on: plugin id, version and DLL hash.
    public static string Report()
    {
        var sb = new System.Text.StringBuilder(128);
        for (int i = 0; i < All.Count; i++)
        {
            var a = All[i]; if (!a.Installed) continue;
            if (sb.Length > 0) sb.Append(';'); sb.Append(a.PluginGuid).Append('@').Append(a.Version).Append('#').Append(a.Hash);
        }
        return sb.ToString();
    }

    private static readonly System.Text.RegularExpressions.Regex ManifestVersion =
        new("\"version_number\"\\s*:\\s*\"([0-9.]+)\"", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string PackageOf(string dll)
    {
        try
        {
            string root = System.IO.Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
            string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dll));
            // Walks up at most four levels and stops at the plugins folder, so a manifest outside
            // or above it is never read.
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(dir); dir = System.IO.Path.GetDirectoryName(dir), i++)
            {
                if (string.Equals(dir.TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase)) break;
                string m = System.IO.Path.Combine(dir, "manifest.json");
                // Read raw, not deserialized: the field wanted is a flat key.
                if (System.IO.File.Exists(m)) { var mv = ManifestVersion.Match(System.IO.File.ReadAllText(m)); return mv.Success ? mv.Groups[1].Value : null; }
            }
        }
        catch { }
        return null;
    }

    public static bool Has(string s, string part) => s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    // True when Recycle 1.1 or later is loaded.
    private static int _recycleRules = -1;
    /// <summary>
    /// Decided on the first read and never re-checked, so a Recycle loaded after that read is not
    /// seen.
    /// </summary>
    public static bool RecycleOwnRules => _recycleRules >= 0 ? _recycleRules == 1
        : (_recycleRules = Chainloader.PluginInfos.TryGetValue(RecycleGuid, out var r) && r.Metadata.Version >= new System.Version(1, 1, 0) ? 1 : 0) == 1;

    public static int Stamp { get; private set; }

    public static Addon Find(string guid)
    {
        for (int i = 0; i < All.Count; i++)
            if (All[i].Guid == guid || All[i].Guid == null && All[i].PluginGuid == guid) return All[i];
        return null;
    }

    // Only links to the known mod sites are accepted.
    public static bool SafeLink(string url) => url != null
        && (url.StartsWith("https://thunderstore.io/", StringComparison.Ordinal) ||
            url.StartsWith("https://www.nexusmods.com/", StringComparison.Ordinal) ||
            url.StartsWith("https://valheim.hexium.gg/", StringComparison.Ordinal));

    // The DLL that registers must be the DLL the plugin id points at.
    private static bool SameFile(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try { return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Registration is accepted only from the assembly that carries the plugin named as `guid`.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Addon Register(string guid, string name, Func<string> desc = null,
                                 string thunderstore = null, string nexus = null)
        => RegisterCore(System.Reflection.Assembly.GetCallingAssembly(), guid, name, desc, thunderstore, nexus, null);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Addon Register(string guid, string name, Func<string> desc,
                                 string thunderstore, string nexus, string hexium)
        => RegisterCore(System.Reflection.Assembly.GetCallingAssembly(), guid, name, desc, thunderstore, nexus, hexium);

    private static Addon RegisterCore(System.Reflection.Assembly caller, string guid, string name,
                                      Func<string> desc, string thunderstore, string nexus, string hexium)
    {
        // The guid must be loaded, and its DLL must be the same file as the caller's, so one
        // plugin cannot register under another's id.
        if (string.IsNullOrEmpty(guid) || !Chainloader.PluginInfos.TryGetValue(guid, out var pi) || !SameFile(pi.Location, caller.Location))
        {
            Plugin.Log.LogWarning($"TalmeVik UI: add-on registration for \"{guid}\" from {caller.GetName().Name} ignored: that plugin id belongs to another assembly or is not loaded.");
            // A rejected caller still gets an object it can chain calls on; it is shared and never
            // in All, so its lists are cleared to keep it from growing.
            _rejected.Options.Clear(); _rejected.Legend.Clear(); return _rejected;
        }
        var a = Find(guid); if (a == null) All.Add(a = new Addon { Guid = guid, Name = name });
        a.Registered = true; if (desc != null && a.Desc == null) a.Desc = desc;
        // Official entries keep their built-in links; others accept only links that pass SafeLink
        // and lose any link that fails it.
        if (!a.Official) { a.Thunderstore = SafeLink(thunderstore) ? thunderstore : null; a.Nexus = SafeLink(nexus) ? nexus : null; a.Hexium = SafeLink(hexium) ? hexium : null; }
        // Registering again replaces the options and legend instead of appending duplicates.
        a.Options.Clear(); a.Legend.Clear();
        Stamp++; return a;
    }
    private static readonly Addon _rejected = new() { Guid = "", Name = "" };

    private static readonly List<MapHoverFn> _mapHovers = new(2);

    // A null fn or one already added is ignored. A handler that throws is removed (see MapHover).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void OnMapHover(MapHoverFn fn)
    {
        if (fn != null && !_mapHovers.Contains(fn)) _mapHovers.Add(fn);
    }

    // The first handler that returns both a mark and a tip wins.
    public static RectTransform MapHover(Vector2 screen, out Func<Tip> tip)
    {
        tip = null;
        for (int i = 0; i < _mapHovers.Count; i++)
        {
            RectTransform r;
            try { r = _mapHovers[i](screen, out tip); }
            catch (Exception ex) { Plugin.Log.LogWarning($"TalmeVik UI: an add-on map hover failed and was removed: {ex.Message}"); _mapHovers.RemoveAt(i); i--; continue; }
            // A handler that returns only one of the two is passed over, and the next one may
            // overwrite tip.
            if (r != null && tip != null) return r;
        }
        // Clears any tip left by a handler that returned no mark.
        tip = null; return null;
    }

    public static string WhyServer()
    {
        var c = Policy.State;
        return c == Policy.Mode.Waiting ? Loc.WhyWaiting : c == Policy.Mode.NoMod ? Loc.WhyNoMod : Loc.WhyServer;
    }
}
