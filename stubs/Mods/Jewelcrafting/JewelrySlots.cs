// Stand-in for Jewelcrafting's own equipment slots (not the mod): while its ring or necklace slot
// setting is on, its rings and necklaces are worn in that slot of their own, beside the game's
// utility slot, one item a slot.
using System.Collections.Generic;
using HarmonyLib;

namespace Jewelcrafting
{
    static class JewelrySlots
    {
        static readonly Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>> Slots = new Dictionary<Humanoid, Dictionary<string, ItemDrop.ItemData>>();

        static string SlotOf(ItemDrop.ItemData item)
        {
            string name = item?.m_shared.m_name ?? "";
            if (name.StartsWith("$jc_necklace_") && Jewelcrafting.necklaceSlot.Value == Jewelcrafting.Toggle.On) return "necklace";
            if (name.StartsWith("$jc_ring_") && Jewelcrafting.ringSlot.Value == Jewelcrafting.Toggle.On) return "ring";
            return null;
        }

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
                if (slot != null)
                    __result = Slots.TryGetValue(__instance, out var worn) && worn.TryGetValue(slot, out var on) && on == item
                        && item.m_equipped && __instance.GetInventory().ContainsItem(item);
            }
        }
    }
}
