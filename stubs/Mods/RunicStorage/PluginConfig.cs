// Stand-in for RunicStorage's PluginConfig (not the mod): the keys of its quick stack, restock and
// consolidate, bound in its configuration file.
using BepInEx.Configuration;
using UnityEngine;

namespace RunicStorage
{
    internal static class PluginConfig
    {
        internal static ConfigEntry<KeyboardShortcut> QuickStackKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> RestockKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> ConsolidateKey { get; private set; }

        internal static void Bind(ConfigFile config)
        {
            QuickStackKey = config.Bind("Keys", "QuickStack", new KeyboardShortcut(KeyCode.L), "Puts carried items into nearby chests that hold their kind.");
            RestockKey = config.Bind("Keys", "Restock", new KeyboardShortcut(KeyCode.K), "Tops up carried stacks from nearby chests.");
            ConsolidateKey = config.Bind("Keys", "Consolidate", new KeyboardShortcut(KeyCode.J), "Merges carried stacks of one kind.");
        }
    }
}
