/*
 * Finds the RunicStorage plugin and binds its chest actions by reflection. First it asks ModHub
 * for the plugin id, then falls back to scanning the loaded plugins. Probe must run first: it
 * fills the static fields that Call, Views and Key read, and sets On only when both quick stack
 * and restock were found. The public buttons invoke the bound methods on the current value of the
 * plugin's actions field, and log any failure instead of throwing. Probe also passes the actions
 * type to Stackers.RunicStorage together with the plugin's Harmony instance.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace LanlaNia.Mods
{
    // Chest & inventory buttons of RunicStorage.
    public static class RunicStorage
    {
        /// <summary>
        /// Set by Probe only when QuickStack and Restock both resolved; Consolidate may still be
        /// missing.
        /// </summary>
        public static bool On;
        static object _plugin;
        static FieldInfo _actionsField;
        static MethodInfo _quickStack, _restock, _consolidate, _search;
        static Type _config;
        static Func<Container, bool> _view;

        /// <summary>
        /// Every lookup below tolerates a missing member, and only the view delegate is wrapped in
        /// try/catch. An early return leaves On false and skips Stackers.RunicStorage.
        /// </summary>
        internal static void Probe()
        {
            // The fallback takes the first loaded plugin whose key contains "runicstorage" in any
            // letter case and whose instance is live.
            Type pluginType = ModHub.Find("chazman.RunicStorage", out _plugin);
            if (pluginType == null)
                foreach (var kv in Chainloader.PluginInfos)
                    if (kv.Key.ToLowerInvariant().Contains("runicstorage") && kv.Value.Instance != null) { pluginType = kv.Value.Instance.GetType(); _plugin = kv.Value.Instance; break; }
            if (pluginType == null) return;
            // The field may be static or instance. For a static field, FieldInfo.GetValue ignores
            // the _plugin target passed in Call.
            _actionsField = pluginType.GetField("_actions", BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var actionsType = _actionsField?.FieldType;
            if (actionsType == null) return;
            // Type.EmptyTypes limits the lookup to parameterless overloads, because Call invokes
            // with a null argument list.
            _quickStack = actionsType.GetMethod("QuickStack", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            _restock = actionsType.GetMethod("Restock", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            _consolidate = actionsType.GetMethod("ConsolidateCarriedStacks", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            // The first type named PluginConfig in the plugin's assembly, in any namespace; Key
            // reads shortcut properties from it.
            foreach (var t in pluginType.Assembly.GetTypes()) if (t.Name == "PluginConfig") { _config = t; break; }
            try
            {
                var view = pluginType.Assembly.GetType("RunicStorage.Runtime.MultiAccessChestView");
                var m = view == null ? null : view.GetMethod("IsRunicView", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(Container) }, null);
                // CreateDelegate throws when IsRunicView does not bind to Func<Container, bool>,
                // for example as an instance method. The catch then leaves _view null, so Views
                // answers false.
                _view = m == null ? null : (Func<Container, bool>)Delegate.CreateDelegate(typeof(Func<Container, bool>), m);
            }
            catch (Exception ex) { _view = null; Plugin.Log.LogWarning("RunicStorage: its shared chest view could not be read, chests of other players may not open here: " + ex.Message); }
            // Keeps the first parameterless method met whose name contains "Search".
            foreach (var m in actionsType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                if (m.Name.Contains("Search") && m.GetParameters().Length == 0 && _search == null) _search = m;
            // Consolidate is not required here. Without it, Consolidate() returns quietly because
            // Call skips a null method.
            On = _quickStack != null && _restock != null;
            if (On) Plugin.Log.LogInfo("RunicStorage detected: quick stack / restock / consolidate buttons added to the inventory.");
            Stackers.RunicStorage(Plugin.Harmony, actionsType);
        }

        // True while RunicStorage draws its shared view for this chest - one open window holds every player's items at once.
        public static bool Views(Container c)
        {
            // The !c test uses Unity's object check, so a destroyed container also answers false.
            // Any exception from the mod's check counts as false too.
            if (_view == null || !c) return false;
            try { return _view(c); } catch { return false; }
        }

        static void Call(MethodInfo m)
        {
            if (!On || m == null) return;
            // The field is read on every call rather than cached, so a replaced actions object is
            // picked up. A null value skips the action.
            var actions = _actionsField.GetValue(_plugin);
            if (actions == null) return;
            try { m.Invoke(actions, null); }
            catch (Exception ex) { Plugin.Log.LogWarning("RunicStorage action failed: " + ex.Message); }
        }

        public static void QuickStack()   { Call(_quickStack); }
        public static void Restock()      { Call(_restock); }
        public static void Consolidate()  { Call(_consolidate); }

        /// <summary>
        /// Reads the static property named name + "Key", e.g. Key("QuickStack") reads
        /// QuickStackKey, and formats its shortcut with Plugin.KeyName. It returns null when the
        /// config type, the property or a KeyboardShortcut entry is missing.
        /// </summary>
        public static string Key(string name)
        {
            var p = _config?.GetProperty(name + "Key", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var entry = p?.GetValue(null) as ConfigEntry<KeyboardShortcut>;
            return entry == null ? null : Plugin.KeyName(entry.Value);
        }
    }
}
