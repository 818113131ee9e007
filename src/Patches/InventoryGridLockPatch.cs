/*
 * Intercepts left clicks on the player grid or the open container grid. When the plugin is active
 * and the lock key is held, the click toggles the lock of the clicked slot and the item is not
 * picked up. The clicked slot is found by matching the click handler's GameObject against the
 * grid's private element list. A prefix result of false consumes the click, and true passes it on
 * to vanilla handling.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
namespace LanlaNia.Patches
{
    // A left click with the lock key held toggles a slot's lock. Reserved player rows are left
    // alone, and remote shared containers only show a notice.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown))]
    public static class InventoryGridLockPatch
    {
        /// <summary>
        /// Reflected accessor for the grid's private element list; each element carries the slot
        /// position it shows.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!Plugin.Active || !gui || (__instance != gui.m_playerGrid && __instance != gui.ContainerGrid))
                return true;
            if (!Plugin.Held(Plugin.LockKey.Value)) return true;

            Inventory inv = __instance.GetInventory();
            bool player = Slots.IsPlayer(inv);
            // Player inventories need Slots.Draw to be true, and other inventories must be
            // containers; otherwise vanilla handles the click.
            if (player ? !Slots.Draw(inv) : !Slots.IsContainer(inv)) return true;

            List<InventoryElement> elements = Elements(__instance);
            GameObject go = clickHandler.gameObject;
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].gameObject != go) continue;
                Vector2i p = elements[i].Position;
                // A click on a player row past the main rows (under Slots.Azu) or on a reserved
                // row is swallowed with no toggle, so vanilla does not pick the item up either.
                if (player && (Slots.Azu ? p.y >= Slots.MainRows(inv) : Slots.IsReserved(inv, p.y)))
                    return false;
                if (!player && Muc.Remote(Slots.Current))
                {
                    ContainerView.Shared();
                    return false;
                }
                Slots.ToggleLock(inv, p.x, p.y);
                return false;
            }
            // No element matched the clicked object, so vanilla handles the click.
            return true;
        }
    }
}
