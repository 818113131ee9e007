/*
 * Harmony prefixes on Inventory take over slot search, free-slot counts, capacity checks and
 * placement for the player inventory and for containers that have locked cells. Whenever an
 * inventory is not the player's, its slot data is not ready, or a container has no locks, the
 * prefix returns true and the game's own method runs. Player adds try the pouch first, then the
 * main rows. Grave moves are bracketed by Pouch.BeforeGrave and Pouch.AfterGrave.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(Inventory))]
    public static class InventorySlotPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("FindEmptySlot")]
        static bool FindEmptySlot(Inventory __instance, ref bool topFirst, ref Vector2i __result)
        {
            // Non-player searches are forced to start from the top while the plugin is active,
            // even when the vanilla method runs afterwards.
            if (Plugin.Active && !Slots.IsPlayer(__instance)) topFirst = true;
            if (Slots.IsPlayer(__instance))
            {
                if (!Slots.Ready(__instance)) return true; // not prepared yet -> vanilla slot order
                // A negative x in Hole means there is no hole; if there is one and it is empty, it
                // is preferred over the main-row search.
                Vector2i right = Slots.Hole;
                __result = right.x >= 0 && __instance.GetItemAt(right.x, right.y) == null
                    ? right : Slots.FindMain(__instance, topFirst);
                return false;
            }

            if (Slots.LockedCount(__instance) == 0) return true; // unlocked bag or no chest -> vanilla slot find
            __result = Slots.Find(__instance, topFirst, __instance.GetHeight(), Slots.LocksOf(__instance));
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("HaveEmptySlot")]
        static bool HaveEmptySlot(Inventory __instance, ref bool __result)
        {
            if (Slots.IsPlayer(__instance))
            {
                if (!Slots.Ready(__instance)) return true;
                // Only free cells in the main area count, so cells outside it do not make the
                // inventory look roomy.
                __result = Slots.FreeMain(__instance) > 0;
                return false;
            }

            // Inventories that are neither the player's nor containers are left to vanilla.
            if (!Slots.IsContainer(__instance)) return true;
            if (Slots.LockedCount(__instance) == 0) return true; // unlocked -> vanilla
            __result = Slots.Free(__instance, __instance.GetHeight(), Slots.LocksOf(__instance)) > 0;
            return false;
        }

        // pouch first, before the regular grid
        [HarmonyPrefix]
        [HarmonyPatch("AddItem", new[] { typeof(ItemDrop.ItemData) })]
        static bool AddItemPouch(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || !Slots.IsPlayer(__instance) || !Slots.Ready(__instance)) return true;
            // If the pouch refuses the item, the normal AddItem path places it instead.
            if (!Pouch.Add(__instance, item)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Prefix and postfix form a pair, so AfterGrave runs after every grave transfer that
        /// BeforeGrave prepared.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("MoveInventoryToGrave")]
        static void GravePre(Inventory original) => Pouch.BeforeGrave(original);
        [HarmonyPostfix]
        [HarmonyPatch("MoveInventoryToGrave")]
        static void GravePost() => Pouch.AfterGrave();

        // vanilla free-space math, counting only stacks in the main rows or quick cells
        [HarmonyPrefix]
        [HarmonyPatch("CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        static bool CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!Slots.IsPlayer(__instance) || !Slots.Ready(__instance) || item == null) return true;
            if (Pouch.CanTake(__instance, item)) { __result = true; return false; }
            // A non-positive stack means the whole stack of the item.
            if (stack <= 0) stack = item.m_stack;
            int top = Slots.MainRows(__instance);
            int capacity = 0;
            List<ItemDrop.ItemData> items = __instance.GetAllItems();
            for (int i = 0; i < items.Count; ++i)
            {
                ItemDrop.ItemData existing = items[i];
                // Only stacks with the same name, world level and quality can absorb more.
                if (existing.m_shared.m_name != item.m_shared.m_name || existing.m_worldLevel != item.m_worldLevel
                    || existing.m_quality != item.m_quality) continue;
                // Stacks outside the main rows count only when they sit in a quick cell.
                if (existing.m_gridPos.y >= top && !Slots.IsQuickCell(__instance, existing.m_gridPos.x, existing.m_gridPos.y)) continue;
                capacity += Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
            }

            // For example, 30 units of room in partial stacks plus 2 free main cells at a max
            // stack of 50 gives 130, which fits any request up to 130.
            __result = capacity + Slots.FreeMain(__instance) * item.m_shared.m_maxStackSize >= stack;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("GetEmptySlots")]
        static bool GetEmptySlots(Inventory __instance, ref int __result)
        {
            if (Slots.IsPlayer(__instance))
            {
                if (!Slots.Ready(__instance)) return true;
                __result = Slots.FreeMain(__instance);
                return false;
            }

            if (!Slots.IsContainer(__instance)) return true;
            if (Slots.LockedCount(__instance) == 0) return true; // unlocked -> vanilla
            __result = Slots.Free(__instance, __instance.GetHeight(), Slots.LocksOf(__instance));
            return false;
        }

        // refuses placement into locked cells; skipValidPositionCheck placements bypass this
        [HarmonyPrefix]
        [HarmonyPatch("AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, ref int amount,
            int x, int y, bool skipValidPositionCheck, ref bool __result)
        {
            // Placements that skip validation are passed straight to vanilla.
            if (skipValidPositionCheck) return true;
            bool locked;
            if (Slots.IsPlayer(__instance))
            {
                if (!Slots.Ready(__instance)) return true;
                // When MergeAt returns false, the original is skipped and __result and amount keep
                // what MergeAt set.
                if (!Pouch.MergeAt(__instance, item, ref amount, x, y, ref __result)) return false;
                // Reserved rows take only items that Fits accepts. Other cells are refused if
                // Dead, or, outside Manual mode, if locked and empty, so stacking onto an item
                // already in a locked cell still works.
                locked = Slots.IsReserved(__instance, y) ? !Slots.Fits(__instance, item, x, y)
                    : Slots.Dead(__instance, x, y) || (!Slots.Manual && (Slots.Locked(x, y) && __instance.GetItemAt(x, y) == null));
            }
            else if (Slots.IsContainer(__instance))
            {
                // Containers follow the same locked-and-empty rule, using the container lock map.
                locked = !Slots.Manual && Slots.CLocked(x, y) && __instance.GetItemAt(x, y) == null;
            }
            else return true;
            if (!locked) return true;
            // The placement is reported as failed and the original AddItem does not run.
            __result = false;
            return false;
        }

    }
}
