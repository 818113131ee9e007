// Stand-in for the mod loader's BepInEx.Bootstrap.Chainloader (not the loader): the plug-ins it loaded.
// Stand-in only: the host registers a plug-in as the loader does, before adding it to a manager object:
//   Chainloader.Register(typeof(Plugin));            // Location defaults to the type's assembly file
//   manager.AddComponent<Plugin>();                  // its constructor takes that PluginInfo and sets Instance
using System;
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: records the plug-in type under its GUID; a second call with the same GUID replaces it.
        public static PluginInfo Register(Type pluginType, string location = null)
        {
            BepInPlugin meta = MetadataOf(pluginType);
            if (meta == null) throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            var info = new PluginInfo { Metadata = meta, Location = location ?? pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            return info;
        }

        internal static BepInPlugin MetadataOf(Type t)
        {
            object[] a = t.GetCustomAttributes(typeof(BepInPlugin), true);
            return a.Length > 0 ? (BepInPlugin)a[0] : null;
        }
    }
}
