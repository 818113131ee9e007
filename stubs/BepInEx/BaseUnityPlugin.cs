// Stand-in for the mod loader's BepInEx.BaseUnityPlugin (not the loader): the base of every plug-in.
// As in the loader, the constructor reads the BepInPlugin attribute, takes the PluginInfo that
// Chainloader.Register made (or makes one), names the log source after the plug-in and opens
// <Paths.ConfigPath>/<GUID>.cfg as its Config.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Chainloader.MetadataOf(GetType());
            PluginInfo info;
            if (meta == null || !Chainloader.PluginInfos.TryGetValue(meta.GUID, out info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), false, meta);
        }
    }
}
