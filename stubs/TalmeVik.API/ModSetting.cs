// Small working replacement for the shared TalmeVik API (not the published assembly): one setting of another mod that the host lists with its own.
using System;
using BepInEx.Configuration;

namespace TalmeVik.API
{
    public class ModSetting
    {
        public string Owner { get; }
        public ConfigEntryBase Entry { get; }
        // The mod's name as shown.
        public string Mod { get; set; }
        // The setting's label.
        public string Text { get; set; }
        public bool Shown { get; set; } = true;
        // A key that acts while held.
        public bool Hold { get; set; }
        // Names for the values of an enum setting, in their order.
        public Func<string[]> Options { get; set; }

        internal ModSetting(string owner, ConfigEntryBase entry)
        {
            Owner = owner; Entry = entry; Text = entry.Definition.Key;
            Mod = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(owner, out var pi) && pi.Metadata != null ? pi.Metadata.Name : owner;
        }
    }
}
