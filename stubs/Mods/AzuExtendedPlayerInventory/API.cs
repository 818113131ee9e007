// Stand-in for AzuExtendedPlayerInventory's AzuEPI.API (not the mod): the slots it adds below the
// bag (its equipment slots on the first of its rows, its quick slots on the second, slots other
// mods add after its equipment slots), read by index as descriptors and, for an inventory, as
// snapshots of their cells; GetSlots names each slot with the getter of its item.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AzuEPI
{
    public static class API
    {
        internal const int Rows = 2, Width = 8;

        internal sealed class Slot
        {
            public string Name, Original;
            public bool Quick, Equip, Custom;
            public int X, Row;
            public Func<Player, ItemDrop.ItemData> Get;
        }

        internal static readonly List<Slot> Slots = new List<Slot>();

        public sealed class SlotsInfo
        {
            public string[] SlotNames { get; internal set; }
            public string[] OriginalSlotNames { get; internal set; }
            public Delegate[] GetItemFuncs { get; internal set; }
        }

        static Func<Player, ItemDrop.ItemData> Field(string name)
        {
            var f = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(name);
            return p => f(p);
        }

        internal static void AddBuiltIn()
        {
            string[] names = { "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket" };
            string[] fields = { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" };
            for (int i = 0; i < names.Length; i++)
                Slots.Add(new Slot { Name = "$azuepi_" + names[i].ToLowerInvariant(), Original = names[i], Equip = true, X = i, Row = 0, Get = Field(fields[i]) });
            for (int i = 0; i < 3; i++)
            {
                int x = i;
                Slots.Add(new Slot { Name = "$azuepi_quick" + (i + 1), Original = "Quick Slot " + (i + 1), Quick = true, X = x, Row = 1,
                    Get = p => p.GetInventory().GetItemAt(x, FirstRow(p.GetInventory()) + 1) });
            }
        }

        // A slot another mod adds: an equipment slot after the mod's own on its first row.
        public static bool AddSlot(string name, Func<Player, ItemDrop.ItemData> getItem)
        {
            int x = 0;
            foreach (Slot s in Slots) if (s.Row == 0) x = Mathf.Max(x, s.X + 1);
            if (x >= Width || Slots.Exists(s => s.Original == name)) return false;
            Slots.Add(new Slot { Name = name, Original = name, Equip = true, Custom = true, X = x, Row = 0, Get = getItem });
            return true;
        }

        // The first of the mod's rows in an inventory laid out by it.
        internal static int FirstRow(Inventory inv) => inv.GetHeight() - Rows;

        internal static Vector2i CellOf(Inventory inv, int index)
        {
            Slot s = Slots[index];
            int y = FirstRow(inv) + s.Row;
            return y >= 0 && s.X < inv.GetWidth() ? new Vector2i(s.X, y) : new Vector2i(-1, -1);
        }

        public static int GetSlotCount() => Slots.Count;

        public static bool TryGetSlotDescriptor(int index, out SlotDescriptor descriptor)
        {
            descriptor = null;
            if (index < 0 || index >= Slots.Count) return false;
            Slot s = Slots[index];
            descriptor = new SlotDescriptor(index, s.Name, s.Original, s.Quick, s.Equip, s.Custom, new Vector2(s.X * 70f, -s.Row * 70f));
            return true;
        }

        public static bool TryGetSlotSnapshot(Inventory inventory, int index, out SlotSnapshot snapshot)
        {
            snapshot = null;
            if (inventory == null || !TryGetSlotDescriptor(index, out SlotDescriptor d)) return false;
            Vector2i cell = CellOf(inventory, index);
            bool occupied = cell.x >= 0 && inventory.GetItemAt(cell.x, cell.y) != null;
            snapshot = new SlotSnapshot(d, occupied, cell, cell.x >= 0 ? cell.y * inventory.GetWidth() + cell.x : -1);
            return true;
        }

        public static SlotsInfo GetSlots() => new SlotsInfo
        {
            SlotNames = Slots.ConvertAll(s => s.Name).ToArray(),
            OriginalSlotNames = Slots.ConvertAll(s => s.Original).ToArray(),
            GetItemFuncs = Slots.ConvertAll(s => (Delegate)s.Get).ToArray(),
        };
    }
}
