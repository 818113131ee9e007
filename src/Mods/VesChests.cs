/*
 * Extends the Valheim Enchantment System's material count and consumption to chest stock, by
 * adding postfixes to its CountAvailable and TryConsumeOne. Both postfixes act only for the local
 * player. They turn the prefab name into the item's display name for Stock, and they switch
 * Stock.Build off for the call, restoring it afterward.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    public static class VesChests
    {
        private const string CraftyBoxes = "Azumatt.AzuCraftyBoxes";

        internal static void Init(Assembly asm)
        {
            // With the AzuCraftyBoxes plugin loaded, nothing is patched.
            if (Chainloader.PluginInfos.ContainsKey(CraftyBoxes))
                return;
            var service = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentMaterialService");
            var count   = service != null ? AccessTools.Method(service, "CountAvailable") : null;
            var take    = service != null ? AccessTools.Method(service, "TryConsumeOne")  : null;
            // Both methods are needed; if either is missing, neither is patched.
            if (count == null || take == null)
            {
                Plugin.Log.LogWarning("Valheim Enchantment System: its scroll counting could not be found, enchanting uses the inventory only.");
                return;
            }
            Plugin.Harmony.Patch(count, postfix: new HarmonyMethod(typeof(VesChests), nameof(CountPost)));
            Plugin.Harmony.Patch(take,  postfix: new HarmonyMethod(typeof(VesChests), nameof(TakePost)));
        }

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(8);

        //The patches see prefab names; Stock indexes by display name.
        private static string NameOf(string prefab)
        {
            string name;
            if (Names.TryGetValue(prefab, out name))
                return name;
            var drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            name = drop ? drop.m_itemData.m_shared.m_name : null;
            // Only names that were found are cached, so a prefab that could not be resolved, for
            // instance before ObjectDB exists, is looked up again on the next call.
            if (name != null) Names[prefab] = name;
            return name;
        }

        //Runs after the mod's own count: add what the chests hold.
        private static void CountPost(Player player, string prefab, ref int __result)
        {
            if (!player || player != Player.m_localPlayer || string.IsNullOrEmpty(prefab)) return;
            var name = NameOf(prefab);
            if (name == null) return;
            var build = Stock.Build;
            // The previous value is restored in finally, even if the chest lookup throws.
            Stock.Build = false;
            try { __result += Stock.FromChests(player, name); }
            finally { Stock.Build = build; }
        }

        //When the mod's own consumption failed, one is taken from the chests.
        private static void TakePost(Player player, string prefab, ref bool __result)
        {
            // A success from the mod's own consumption is left alone, so the chests serve only as
            // a fallback.
            if (__result || !player || player != Player.m_localPlayer || string.IsNullOrEmpty(prefab)) return;
            var name = NameOf(prefab);
            if (name == null) return;
            var build = Stock.Build;
            Stock.Build = false;
            // It counts as success only when Stock is on and exactly one item was taken.
            try { __result = Stock.On && Stock.TakeByName(player, name, 1) == 1; }
            finally { Stock.Build = build; }
        }
    }
}
