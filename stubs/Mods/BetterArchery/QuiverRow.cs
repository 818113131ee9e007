// Stand-in for BetterArchery's quiver row (not the mod): the local player's inventory gets one
// row more, the last, for the quiver; nothing but ammo is put there, it is hidden while no quiver
// is worn, and its items stay with the player when a grave is made and come back from it.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    static class QuiverRow
    {
        static bool Mine(Inventory inv) => BetterArchery.ConfigQuiverEnabled.Value && Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory();

        static readonly List<ItemDrop.ItemData> Kept = new List<ItemDrop.ItemData>();

        [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        static class Size
        {
            static void Postfix(Player __instance)
            {
                Inventory inv = __instance.GetInventory();
                if (!Mine(inv)) return;
                inv.SetHeight(inv.GetHeight() + 1);
                BetterArchery.QuiverRowIndex = inv.GetHeight() - 1;
            }
        }

        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        static class Empty
        {
            static void Postfix(Inventory __instance, ref Vector2i __result)
            {
                if (Mine(__instance) && __result.y == BetterArchery.QuiverRowIndex) __result = new Vector2i(-1, -1);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        static class HaveEmpty
        {
            static void Postfix(Inventory __instance, ref bool __result)
            {
                if (!Mine(__instance) || !__result) return;
                int free = 0;
                for (int y = 0; y < __instance.GetHeight(); y++)
                    for (int x = 0; x < __instance.GetWidth(); x++)
                        if (y != BetterArchery.QuiverRowIndex && __instance.GetItemAt(x, y) == null) free++;
                __result = free > 0;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui", typeof(Player), typeof(ItemDrop.ItemData))]
        static class Gui
        {
            static void Postfix(InventoryGrid __instance, Player player)
            {
                if (!player || !Mine(__instance.GetInventory())) return;
                bool shown = BetterArchery.IsQuiverEquipped();
                foreach (InventoryElement e in __instance.GetComponentsInChildren<InventoryElement>(true))
                    if (e.Position.y == BetterArchery.QuiverRowIndex && e.gameObject.activeSelf != shown) e.gameObject.SetActive(shown);
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        static class Grave
        {
            static void Prefix(Player __instance)
            {
                Inventory inv = __instance.GetInventory();
                Kept.Clear();
                if (!Mine(inv)) return;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (item.m_gridPos.y == BetterArchery.QuiverRowIndex) Kept.Add(item);
                foreach (ItemDrop.ItemData item in Kept) inv.RemoveItem(item);
            }
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
        static class TakeAll
        {
            static void Postfix()
            {
                Player p = Player.m_localPlayer;
                if (!p) return;
                foreach (ItemDrop.ItemData item in Kept) p.GetInventory().AddItem(item, item.m_gridPos);
                Kept.Clear();
            }
        }
    }
}
