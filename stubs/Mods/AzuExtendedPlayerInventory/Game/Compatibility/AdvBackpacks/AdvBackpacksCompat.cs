// Stand-in for AzuExtendedPlayerInventory's Adventure Backpacks compatibility (not the mod): with
// Adventure Backpacks loaded, a backpack is worn in the mod's own backpack slot instead of the
// game's shoulder slot, and the shoulder is kept clear of it whenever the equipment is set up.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace AzuEPI.Game.Compatibility.AdvBackpacks
{
    [HarmonyPatch]
    public static class AdvBackpacksCompat
    {
        static readonly Dictionary<Humanoid, ItemDrop.ItemData> Worn = new Dictionary<Humanoid, ItemDrop.ItemData>();
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static Func<ItemDrop.ItemData, bool> _isBackpack;

        static bool IsBackpack(ItemDrop.ItemData item)
        {
            if (_isBackpack == null && Chainloader.PluginInfos.TryGetValue("someauthor.mods.adventurebackpacks", out var info) && info.Instance)
            {
                MethodInfo m = info.Instance.GetType().Assembly.GetType("AdventureBackpacks.API.ABAPI")?.GetMethod("IsBackpack", new[] { typeof(ItemDrop.ItemData) });
                if (m != null) _isBackpack = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), m);
            }
            return item != null && _isBackpack != null && _isBackpack(item);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix]
        static bool EquipItem_Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player) || !IsBackpack(item) || !__instance.GetInventory().ContainsItem(item)) return true;
            if (Worn.TryGetValue(__instance, out var old) && old != item) old.m_equipped = false;
            Worn[__instance] = item;
            item.m_equipped = true;
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "SetupEquipment"), HarmonyPostfix]
        static void SetupEquipment_Postfix(Humanoid __instance)
        {
            if (IsBackpack(Shoulder(__instance))) Shoulder(__instance) = null;
        }
    }
}
