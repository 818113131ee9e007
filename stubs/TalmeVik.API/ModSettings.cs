// Small working replacement for the shared TalmeVik API (not the published assembly): the settings other mods ask the host to list.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace TalmeVik.API
{
    public static class ModSettings
    {
        static readonly List<ModSetting> List = new List<ModSetting>(8);

        public static IEnumerable<ModSetting> All => List;

        public static ModSetting Add(string owner, ConfigEntryBase entry)
        {
            var s = new ModSetting(owner, entry);
            List.Add(s);
            return s;
        }

        public static void RemoveAll(string owner) => List.RemoveAll(s => s.Owner == owner);
    }
}
