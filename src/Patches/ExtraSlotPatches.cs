/*
 * Takes over equip and unequip for the player's extra-slot items, checked with Slots.IsExtra, in
 * place of vanilla slot logic. For these items the m_equipped flag is the worn state: equipping
 * sets it, adds the item's equip status effect straight to the SEMan and plays its effect, and
 * unequipping clears it and calls WornEffects.Drop. Charms and rings first make room by taking off
 * conflicting items. UnequipAllItems is extended to these items, and IsItemEquiped reports their
 * flag. Both prefixes run at first priority, and the EquipItem prefix calls
 * HumanoidSlotPatches.Begin for every equip, including those it leaves to vanilla.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(Humanoid))]
    public static class ExtraSlotPatches
    {
        /// <summary>
        /// Shared scratch list; MakeRoom and UnequipAllItems clear it before and after use.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(4);
        static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman = AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");
        static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        static bool Ours(Humanoid h, ItemDrop.ItemData item)
        {
            return Plugin.Active && item != null && h is Player && Slots.IsExtra(item);
        }
        /// <summary>
        /// A charm takes off the worn charm of the same name. A ring, with two
        /// or more other rings worn, takes off the one in the ring slot, else
        /// the first one found.
        /// </summary>
        static void MakeRoom(Humanoid h, ItemDrop.ItemData item, bool fx)
        {
            // Every worn charm with the same name comes off, not just one.
            if (Slots.IsCharm(item))
            {
                List<ItemDrop.ItemData> acharm = h.GetInventory().GetAllItems();
                Temp.Clear();
                for (int i = 0; i < acharm.Count; i++)
                    if (acharm[i] != item && acharm[i].m_equipped && Slots.IsCharm(acharm[i]) &&
                        acharm[i].m_shared.m_name == item.m_shared.m_name)
                        Temp.Add(acharm[i]);
                for (int i = 0; i < Temp.Count; i++)
                    h.UnequipItem(Temp[i], fx);
                Temp.Clear();
                return;
            }
            // Items that are neither charms nor rings need no room.
            if (!Mods.Rings.Is(item))
                return;
            Inventory inv = h.GetInventory();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            Temp.Clear();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != item && all[i].m_equipped && Mods.Rings.Is(all[i]))
                    Temp.Add(all[i]);
            // With fewer than two other rings worn, the new ring is added without removing any;
            // with two already worn, putting on a third takes one off.
            if (Temp.Count < 2)
            {
                Temp.Clear();
                return;
            }
            // The ring at the cell of slot 9 is preferred; Temp is cleared before the unequip
            // call.
            Vector2i slot = Slots.SlotCell(inv, 9);
            ItemDrop.ItemData out_ = Temp[0];
            for (int i = 0; i < Temp.Count; i++)
                if (Temp[i].m_gridPos == slot) { out_ = Temp[i]; break; }
            Temp.Clear();
            h.UnequipItem(out_, fx);
        }
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Humanoid.EquipItem))]
        [HarmonyPriority(Priority.First)]
        static bool EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // Begin runs before the ownership check, so it sees every equip, not only extra-slot
            // ones.
            HumanoidSlotPatches.Begin(__instance, item);
            if (!Ours(__instance, item))
                return true;
            // Vanilla is skipped with a false result for items already worn, items not in the
            // inventory, and while attacking or dodging.
            __result = false;
            if (item.m_equipped || !__instance.GetInventory().ContainsItem(item))
                return false;
            if (__instance.InAttack() || __instance.InDodge())
                return false;
            MakeRoom(__instance, item, triggerEquipEffects);
            item.m_equipped = true;
            StatusEffect status = item.m_shared.m_equipStatusEffect;
            if (status)
                Seman(__instance).AddStatusEffect(status, true, 0, 0f, -1);
            VisEquipment vis = Vis(__instance);
            // Effects play only when requested and when the visual equipment belongs to a player,
            // one unit above the character's position.
            if (triggerEquipEffects && vis && vis.m_isPlayer)
                item.m_shared.m_equipEffect.Create(__instance.transform.position + Vector3.up,
                    __instance.transform.rotation, null, 1f, -1, __instance.GetZDOID());
            __result = true;
            return false;
        }
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Humanoid.UnequipItem))]
        [HarmonyPriority(Priority.First)]
        static bool UnequipItem(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (!Ours(__instance, item))
                return true;
            // Unequipping an item that is not worn does nothing and still skips vanilla.
            if (!item.m_equipped)
                return false;
            item.m_equipped = false;
            WornEffects.Drop(__instance, item);
            VisEquipment vis = Vis(__instance);
            if (triggerEquipEffects && vis && vis.m_isPlayer)
                item.m_shared.m_unequipEffect.Create(__instance.transform.position + Vector3.up,
                    __instance.transform.rotation, null, 1f, -1, __instance.GetZDOID());
            return false;
        }
        /// <summary>
        /// Extra-slot items come off too when the player unequips everything.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(nameof(Humanoid.UnequipAllItems))]
        static void UnequipAllItems(Humanoid __instance)
        {
            if (!Plugin.Active || !(__instance is Player))
                return;
            List<ItemDrop.ItemData> all = __instance.GetInventory().GetAllItems();
            Temp.Clear();
            for (int i = 0; i < all.Count; i++)
                if (all[i].m_equipped && Slots.IsExtra(all[i]))
                    Temp.Add(all[i]);
            // These items come off without unequip effects.
            for (int i = 0; i < Temp.Count; i++)
                __instance.UnequipItem(Temp[i], false);
            Temp.Clear();
        }
        [HarmonyPostfix]
        [HarmonyPatch(nameof(Humanoid.IsItemEquiped))]
        static void IsItemEquiped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a false vanilla result is replaced by the flag; a true result is left as it is.
            if (!__result && Ours(__instance, item))
                __result = item.m_equipped;
        }
    }
}
