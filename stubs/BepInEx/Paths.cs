// Stand-in for the mod loader's BepInEx.Paths (not the loader): the loader's folders.
// Stand-in only: the host sets them with Paths.Set(root); until then root is "BepInEx" beside the running program.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        static Paths() { Set(Path.Combine(AppContext.BaseDirectory, "BepInEx")); }

        // Stand-in only: puts config/, plugins/ and cache/ under root, as the loader lays them out.
        public static void Set(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
