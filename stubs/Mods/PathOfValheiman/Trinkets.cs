// Stand-in for Path of Valheiman's PassiveTree.Trinkets (not the mod): its extra trinket seats. The
// seat talent gives seats beside the game's own trinket (Slots counts them all, OrdinarySlots those
// that are not hand seats, the first three); a trinket equipped while the game's seat is taken sits in
// the next free extra seat (extra) and comes off from there. Its seats are drawn on the game's
// inventory, beside the player (PT_TrinketSeats, one Seat a seat).
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Trinkets
    {
        public static readonly List<ItemDrop.ItemData> extra = new List<ItemDrop.ItemData>();

        public static int Slots
        {
            get
            {
                Progress p = Progress.Current;
                return 1 + (p == null ? 0 : Mathf.Clamp((int)p.Stats.Get(Stat.TrinketSeats), 0, 6));
            }
        }

        public static int OrdinarySlots => Mathf.Min(Slots, 3);

        // Its seats on the game's inventory, as many as the talent gives.
        internal static void Draw()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !gui.m_player) return;
            Transform seats = gui.m_player.Find("PT_TrinketSeats");
            if (!seats)
            {
                seats = new GameObject("PT_TrinketSeats", typeof(RectTransform)).transform;
                seats.SetParent(gui.m_player, false);
            }
            int want = Slots - 1;
            while (seats.childCount < want) new GameObject("Seat", typeof(RectTransform)).transform.SetParent(seats, false);
            for (int i = 0; i < seats.childCount; i++)
            {
                GameObject seat = seats.GetChild(i).gameObject;
                if (seat.activeSelf != i < want) seat.SetActive(i < want);
            }
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Main = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class Humanoid_EquipItem
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket || __instance != Player.m_localPlayer) return true;
                if (extra.Contains(item)) { __result = true; return false; }
                extra.RemoveAll(it => !__instance.GetInventory().ContainsItem(it));
                if (Main(__instance) == null || Main(__instance) == item || 1 + extra.Count >= Slots || !__instance.GetInventory().ContainsItem(item)) return true;
                extra.Add(item);
                item.m_equipped = true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        public static class Humanoid_UnequipItem
        {
            private static bool Prefix(ItemDrop.ItemData item)
            {
                if (item == null || !extra.Remove(item)) return true;
                item.m_equipped = false;
                return false;
            }
        }
    }
}
