// Stand-in for Magic Supremacy's Magic_Supremacy.CustomSlotSystem (not the mod): which items go to
// the mod's own slot, its tomes (utility items of the names it adds); a tome is worn there, beside
// the game's utility slot, one tome a player.
using System.Collections.Generic;
using HarmonyLib;

namespace Magic_Supremacy
{
    public static class CustomSlotSystem
    {
        static readonly HashSet<string> Tomes = new HashSet<string> { "$item_ms_tome_inspiration", "$item_ms_tome_knowledge" };
        static readonly Dictionary<Humanoid, ItemDrop.ItemData> Worn = new Dictionary<Humanoid, ItemDrop.ItemData>();

        public static bool IsCustomSlotItem(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && Tomes.Contains(item.m_shared.m_name);

        static bool Wears(Humanoid h, ItemDrop.ItemData item) =>
            Worn.TryGetValue(h, out var on) && on == item && item.m_equipped && h.GetInventory().ContainsItem(item);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class Equip
        {
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsCustomSlotItem(item)) return true;
                __result = __instance.GetInventory().ContainsItem(item);
                if (!__result) return false;
                if (Worn.TryGetValue(__instance, out var old) && old != item) old.m_equipped = false;
                Worn[__instance] = item;
                item.m_equipped = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        static class Unequip
        {
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!IsCustomSlotItem(item)) return true;
                if (Worn.TryGetValue(__instance, out var on) && on == item) Worn.Remove(__instance);
                item.m_equipped = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        static class Equipped
        {
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (IsCustomSlotItem(item)) __result = Wears(__instance, item);
            }
        }
    }
}
