// Shared by the mod stand-ins that wear items in slots of their own (linked into each such project;
// no mod's own type): an item that the mod's SlotOf names a slot for is worn in that slot, beside the
// game's own equipment, one item a slot.
using System;
using System.Collections.Generic;
using HarmonyLib;

static class OwnSlots
{
    // Set by the mod at its Awake: the slot an item goes to, or null for the game's.
    internal static Func<ItemDrop.ItemData, string> SlotOf = _ => null;

    static readonly Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>> Slots = new Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>>();

    internal static ItemDrop.ItemData Worn(Humanoid h, string slot) =>
        Slots.TryGetValue(h, out var worn) && worn.TryGetValue(slot, out var item) && item.m_equipped && h.GetInventory().ContainsItem(item) ? item : null;

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class Equip
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            string slot = SlotOf(item);
            if (slot == null) return true;
            __result = __instance.GetInventory().ContainsItem(item);
            if (!__result) return false;
            if (!Slots.TryGetValue(__instance, out var worn)) Slots[__instance] = worn = new Dictionary<string, ItemDrop.ItemData>();
            if (worn.TryGetValue(slot, out var old) && old != item) old.m_equipped = false;
            worn[slot] = item;
            item.m_equipped = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static class Unequip
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            string slot = SlotOf(item);
            if (slot == null) return true;
            if (Slots.TryGetValue(__instance, out var worn) && worn.TryGetValue(slot, out var on) && on == item) worn.Remove(slot);
            item.m_equipped = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    static class Equipped
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            string slot = SlotOf(item);
            if (slot != null) __result = Worn(__instance, slot) == item;
        }
    }
}
