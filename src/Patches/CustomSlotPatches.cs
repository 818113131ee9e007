/*
 * Sends the local player's use of main-inventory items to custom slots and keeps custom-store gear
 * consistent. A UseItem prefix picks a slot through CustomStore.UseTarget and equips the item
 * through SlotTimer.Equip, replacing vanilla use. Around both MoveItemToThis overloads, an
 * equipped item leaving a custom store has its equipped flag cleared for the move; the prefix
 * hands the result to the postfix through __state, and the postfix sets the flag again if the item
 * stayed behind. Postfixes also restore worn effects after vanilla recomputes them and let the
 * custom store refuse teleporting.
 */
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(Humanoid))]
    public static class CustomSlotPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Humanoid.UseItem))]
        [HarmonyPriority(Priority.High)]
        static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Vanilla handles the call for null or already-equipped items, when there is no custom
            // store or it has nothing, and for any character other than the local player.
            if (item == null || item.m_equipped || CustomStore.Inv == null || !CustomStore.Has ||
                __instance != Player.m_localPlayer)
                return true;
            Player player = (Player)__instance;
            Inventory main = player.GetInventory();
            // Only items held in the player's main inventory are redirected; a call that names
            // another inventory goes to vanilla.
            if ((inventory != null && inventory != main) || !main.ContainsItem(item))
                return true;
            SlotDef def = CustomStore.UseTarget(item);
            if (def == null)
                return true;
            // When the item is used from the hotbar rather than the inventory screen and the
            // player is hovering an interactable, vanilla keeps the use so the item can be used on
            // that object.
            if (!fromInventoryGui)
            {
                GameObject hover = player.GetHoverObject();
                if (hover && hover.GetComponentInParent<Interactable>() != null)
                    return true;
            }
            // Vanilla use is skipped whether or not the equip works; a failed equip shows the
            // inventory-full message.
            if (!SlotTimer.Equip(player, def, item))
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }

        // A worn item moved out of a custom store drops its equipped flag for
        // the move and gets it back if the move left it there.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        static void MoveOut(Inventory fromInventory, ItemDrop.ItemData item, out bool __state)
        { __state = Unflag(fromInventory, item); }
        /// <summary>
        /// __state is true only when the prefix cleared the flag, so the postfix restores only
        /// flags it removed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        static void MovedOut(Inventory fromInventory, ItemDrop.ItemData item, bool __state)
        { Reflag(fromInventory, item, __state); }
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        static void MoveOutAt(Inventory fromInventory, ItemDrop.ItemData item, out bool __state)
        { __state = Unflag(fromInventory, item); }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        static void MovedOutAt(Inventory fromInventory, ItemDrop.ItemData item, bool __state)
        { Reflag(fromInventory, item, __state); }
        static bool Unflag(Inventory from, ItemDrop.ItemData item)
        {
            // Unequipped items and moves out of a non-custom inventory are left untouched.
            if (item == null || !item.m_equipped || !CustomStore.IsCustom(from))
                return false;
            item.m_equipped = false;
            return true;
        }
        /// <summary>
        /// If the item is still in the source inventory after the move, the move did not take it,
        /// so its worn flag comes back.
        /// </summary>
        static void Reflag(Inventory from, ItemDrop.ItemData item, bool was)
        { if (was && from.ContainsItem(item)) item.m_equipped = true; }

        [HarmonyPostfix]
        [HarmonyPatch("UpdateEquipmentStatusEffects")]
        static void UpdateEquipmentStatusEffects(Humanoid __instance)
        {
            // Runs after vanilla has rebuilt equipment effects, so effects worn in custom slots
            // are put back on top for the local player.
            if (__instance == Player.m_localPlayer)
                WornEffects.Restore((Player)__instance);
        }
        [HarmonyPostfix]
        [HarmonyPatch(nameof(Humanoid.IsTeleportable))]
        static void IsTeleportable(Humanoid __instance, bool allowAllItems, ref bool __result)
        {
            // Can only turn true into false: the custom store may forbid a teleport but never
            // allows one vanilla refused.
            if (__result && CustomStore.Inv != null && __instance == Player.m_localPlayer)
                __result = CustomStore.Inv.IsTeleportable(allowAllItems);
        }
    }
}
