/*
 * When the local player has the game's no-cost cheat on, fireplaces and smelters accept fuel or
 * ore the player does not carry. Each prefix defers to vanilla when the smelter menu is busy, when
 * the user is not that player, or when the player holds the needed item. Only otherwise does it
 * send the add RPC itself, without touching the inventory. Capacity is read from the object's
 * networked ZDO before the RPC. A full target gets a message and a false __result, and a
 * successful add sets __result true.
 */
using HarmonyLib;
using UnityEngine;
using LanlaNia.Core;
namespace LanlaNia.Patches
{
    // With the no-cost cheat, fuel and ore can be added without holding the item.
    [HarmonyPatch]
    public static class NoCostPatches
    {
        /// <summary>
        /// Reflected private network views; fuel and queue counts are read from their ZDOs.
        /// </summary>
        static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireNview =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Smelter, ZNetView> SmeltNview =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        /// <summary>
        /// Only the local Player with the cheat on qualifies; other humanoids and remote players
        /// keep vanilla behaviour.
        /// </summary>
        static bool Free(Humanoid user)
        {
            return user is Player pl && pl == Player.m_localPlayer && pl.NoCostCheat();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        static bool FireInteract(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Hold interactions and a busy smelter menu stay with vanilla.
            if (hold || SmelterPatches.MenuBusy) return true;
            // Fireplaces that cannot be refilled, burn forever or have no fuel item stay with
            // vanilla.
            if (!Free(user) || !__instance.m_canRefill || __instance.m_infiniteFuel || !__instance.m_fuelItem) return true;
            ZNetView nv = FireNview(__instance);
            if (!nv || !nv.IsValid()) return true;

            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (__instance.m_canTurnOff && !alt && fuel > 0f) return true; // turn-off path

            string name = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            if (user.GetInventory().HaveItem(name)) return true; // vanilla uses the item

            // Fuel is rounded up before the cap test: with m_maxFuel 10, a stored 9.2 becomes 10
            // and counts as full.
            if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel)
            {
                user.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_cantaddmore", Localization.instance.Localize(name)));
                __result = false;
                return false;
            }
            if (!nv.HasOwner()) nv.ClaimOwnership();
            user.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$msg_fireadding", Localization.instance.Localize(name)));
            // Fuel is added through the RPC alone; no item leaves the inventory.
            nv.InvokeRPC("RPC_AddFuel");
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        static bool SmeltFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // A non-null item means a specific item was offered, so vanilla handles it.
            if (item != null || SmelterPatches.MenuBusy) return true;
            if (!Free(user) || !__instance.m_fuelItem) return true;
            string name = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            if (user.GetInventory().HaveItem(name)) return true;
            ZNetView nv = SmeltNview(__instance);
            if (!nv || !nv.IsValid()) return true;
            // Full when stored fuel exceeds max minus one: with m_maxFuel 20, 19.5 is full, but 19
            // still takes one more.
            if (nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > __instance.m_maxFuel - 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }
            user.Message(MessageHud.MessageType.Center, "$msg_added " + name);
            nv.InvokeRPC("RPC_AddFuel");
            __result = true;
            return false;
        }

        // When no input is held, the first conversion with an input item is used.
        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        static bool SmeltOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (item != null || SmelterPatches.MenuBusy) return true;
            if (!Free(user)) return true;

            Inventory inv = user.GetInventory();
            Smelter.ItemConversion first = null;
            // Conversions without an input prefab are ignored. The scan hands off to vanilla as
            // soon as any input is found in the inventory, otherwise it keeps the first usable
            // conversion.
            for (int i = 0; i < __instance.m_conversion.Count; i++)
            {
                Smelter.ItemConversion conv = __instance.m_conversion[i];
                if (!conv.m_from) continue;
                if (inv.GetItem(conv.m_from.m_itemData.m_shared.m_name) != null) return true; // held item: vanilla
                if (first == null) first = conv;
            }
            if (first == null) return true;

            ZNetView nv = SmeltNview(__instance);
            if (!nv || !nv.IsValid()) return true;
            // The queue counts as full once the queued count reaches m_maxOre.
            if (nv.GetZDO().GetInt(ZDOVars.s_queued, 0) >= __instance.m_maxOre)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }
            user.Message(MessageHud.MessageType.Center, "$msg_added " + first.m_from.m_itemData.m_shared.m_name);
            // The input prefab's GameObject name identifies the ore sent with the RPC.
            nv.InvokeRPC("RPC_AddOre", first.m_from.gameObject.name, false);
            __result = true;
            return false;
        }
    }
}
