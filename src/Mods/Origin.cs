using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Names which mod a built thing belongs to, for the place it is shown. Prefabs present before any mod added to the scene count as vanilla; the rest are answered from Jotunn's registry, from the content lists plugins keep, or from the plugin that owns one of the prefab's components.
    /// </summary>
    public static class Origin
    {
        /// <summary>
        /// Keyed by prefab name: null means vanilla, "" means unmarked and added after the
        /// snapshot, and anything else is a mod name.
        /// </summary>
        static readonly Dictionary<string, string> Cache = new(256);
        static HashSet<string> _vanilla;
        static IDictionary _jotunn;
        static PropertyInfo _srcProp;
        static bool _probed;

        static Dictionary<string, string> _managed;

        /// <summary>
        /// Namespaces of the shared manager libraries that plugins bundle; each keeps static prefab
        /// lists.
        /// </summary>
        static readonly string[] ManagerNs = {
            "PieceManager", "ItemManager", "CreatureManager", "LocationManager" };

        /// <summary>Content a plugin registered through the prefab lists of its bundled managers, by prefab name; the first plugin to list a prefab owns it</summary>
        static string Managed(string name)
        {
            if (_managed == null)
                BuildManaged();
            return _managed.TryGetValue(name, out string n) ? n : null;
        }

        static void BuildManaged()
        {
            _managed = new Dictionary<string, string>(512);
            // Built once; a list filled after this point is not seen until the next Snapshot
            // rebuilds it.
            foreach (var kv in Chainloader.PluginInfos)
            {
                BaseUnityPlugin pl = kv.Value.Instance;
                if (pl == null)
                    continue;
                Type[] types;
                // When some types fail to load, the ones that did load are still scanned; their
                // null entries are skipped below.
                try { types = pl.GetType().Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                string owner = ModHub.Pretty(kv.Value.Metadata.Name);
                for (int t = 0; t < types.Length; t++)
                {
                    Type ty = types[t];
                    // Generic definitions are skipped because their static fields cannot be read
                    // without type arguments.
                    if (ty == null || ty.ContainsGenericParameters || Array.IndexOf(ManagerNs, ty.Namespace) < 0)
                        continue;
                    FieldInfo[] fs;
                    try { fs = ty.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                    catch { continue; }
                    for (int f = 0; f < fs.Length; f++)
                    {
                        // Only an exact List<GameObject> field counts, not derived or other
                        // collection types.
                        if (fs[f].FieldType != typeof(List<GameObject>))
                            continue;
                        List<GameObject> l;
                        try { l = fs[f].GetValue(null) as List<GameObject>; }
                        catch { continue; }
                        if (l == null)
                            continue;
                        for (int i = 0; i < l.Count; i++)
                            if (l[i] && !_managed.ContainsKey(l[i].name))
                                _managed[l[i].name] = owner; // first registration keeps it
                    }
                }
            }
        }

        /// <summary>Record what came before every mod: once the base list exists, before the first plugin adds to it</summary>
        public static void Snapshot(ZNetScene zs)
        {
            // Must run before any plugin adds prefabs, or modded prefabs are counted as vanilla.
            _vanilla = new HashSet<string>(4096);
            List<GameObject> l = zs.m_prefabs;
            for (int i = 0; i < l.Count; i++)
                if (l[i])
                    _vanilla.Add(l[i].name);
            l = zs.m_nonNetViewPrefabs;
            for (int i = 0; i < l.Count; i++)
                if (l[i])
                    _vanilla.Add(l[i].name);
            // Names cached before the snapshot may have been judged without a vanilla list, so
            // they are dropped.
            Cache.Clear();
            if (_managed == null)
                BuildManaged();
        }

        /// <summary>Jotunn's record of who added this prefab; its registry is not public, so it is read by reflection</summary>
        static string Jotunn(string name)
        {
            // Probed only once; if Jotunn's instance does not exist yet at the first call, the
            // registry stays unread for the whole session.
            if (!_probed)
            {
                _probed = true;
                try
                {
                    Type pm = TypeLookup.Find("Jotunn.Managers.PrefabManager");
                    object inst = pm?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                    _jotunn = inst == null ? null : pm.GetProperty("Prefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(inst) as IDictionary;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Jotunn probe failed: " + e.Message);
                    _jotunn = null;
                }
            }
            if (_jotunn == null || !_jotunn.Contains(name))
                return null;
            object info = _jotunn[name];
            if (info == null)
                return null;
            // The property is resolved from the first entry and reused, on the assumption that all
            // entries share one type.
            if (_srcProp == null)
                _srcProp = info.GetType().GetProperty("SourceMod", BindingFlags.Public | BindingFlags.Instance);
            return ((_srcProp?.GetValue(info)) as BepInEx.BepInPlugin)?.Name;
        }

        /// <summary>Who built this prefab; empty when it is unmarked and came after the snapshot</summary>
        public static string Of(GameObject prefab)
        {
            if (!prefab)
                return null;
            string key = prefab.name;
            if (Cache.TryGetValue(key, out string s))
                return s;
            // Jotunn's registry takes precedence over the bundled manager lists.
            s = Jotunn(key) ?? Managed(key);
            // Vanilla prefabs stop here with null; before the snapshot every unresolved prefab
            // gets the component scan.
            if (s == null && (_vanilla == null || !_vanilla.Contains(key)))
            {
                Component[] comps = prefab.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < comps.Length && s == null; i++)
                    if (comps[i])
                        s = ModHub.NameOf(comps[i]);
                // Before the snapshot, a prefab that stays unresolved is cached as null rather
                // than "".
                if (s == null && _vanilla != null) s = ""; // came after the snapshot and carried nothing
            }
            Cache[key] = s; // "" reads as: unmarked and arrived after the snapshot
            return s;
        }

        /// <summary>A prefab's name resolved to its maker</summary>
        public static string OfName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;
            // A cached null is a valid answer, so the lookup returns it without consulting the
            // scene.
            if (Cache.TryGetValue(prefabName, out string s))
                return s;
            ZNetScene zs = ZNetScene.instance;
            GameObject go = zs ? zs.GetPrefab(prefabName) : null;
            return go ? Of(go) : null;
        }

        /// <summary>The label to draw beside it; none for vanilla</summary>
        public static string Label(string src) => src == null ? null : src.Length == 0 ? Loc.OtherMod : src;
    }
}
