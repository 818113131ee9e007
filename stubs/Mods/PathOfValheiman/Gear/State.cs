// Stand-in for Path of Valheiman's PassiveTree.Gear.State (not the mod): its gear. The cells lie in rows
// under the pack (the game's four rows and those of its row talent), one slot after another; TickRows
// gives the pack those rows. Worn pieces and rings are put on when assigned and taken off when taken
// out; the other cells just keep what lies in them. Its looks (transmog) are kept in an item's data
// ("pt.look" = the prefab it looks like, or "hidden"), each new look costing a rune of guise.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using ItemData = ItemDrop.ItemData;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PassiveTree.Gear
{
    public static class State
    {
        internal const int Tools = 4;
        public const string LookKey = "pt.look";
        public const string RunePrefab = "PT_RuneOfGuise";
        private static readonly int Count = Enum.GetValues(typeof(Slot)).Length;

        // What a hidden piece looks like: nothing.
        public static ItemData Hidden = new ItemData { m_shared = new ItemData.SharedData { m_name = "$pt_hidden" } };

        private static int Rows(int width) => (Count + width - 1) / width;

        public static void TickRows(Player p)
        {
            Inventory inv = p.GetInventory();
            int want = TradeMechanics.PackRows(p) + Rows(inv.GetWidth());
            if (inv.GetHeight() != want) inv.SetHeight(want);
        }

        public static Vector2i Cell(Player p, Slot slot)
        {
            int w = p.GetInventory().GetWidth();
            return new Vector2i((int)slot % w, TradeMechanics.PackRows(p) + (int)slot / w);
        }

        // A cell is open once the pack reaches it.
        public static bool Open(Player p, Slot slot) => Cell(p, slot).y < p.GetInventory().GetHeight();

        public static bool IsStorage(Slot slot) => slot >= Slot.Tool1 && slot <= Slot.Key2 || slot == Slot.Wallet;

        public static bool Routed(Slot slot) => !IsStorage(slot);

        public static bool IsRing(ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("PT_Ring", StringComparison.Ordinal);

        public static bool Accepts(Player p, Slot slot, ItemData item)
        {
            if (item == null) return false;
            ItemType t = item.m_shared.m_itemType;
            switch (slot)
            {
                case Slot.Helmet: return t == ItemType.Helmet;
                case Slot.Chest: return t == ItemType.Chest;
                case Slot.Legs: return t == ItemType.Legs;
                case Slot.Cape: return t == ItemType.Shoulder;
                case Slot.Weapon: return item.IsWeapon();
                case Slot.Shield: return t == ItemType.Shield;
                case Slot.Utility: case Slot.Utility2: return t == ItemType.Utility && !IsRing(item);
                case Slot.Quiver: case Slot.Arrow1: case Slot.Arrow2: return t == ItemType.Ammo;
                case Slot.Trinket: return t == ItemType.Trinket;
                case Slot.Tool1: case Slot.Tool2: case Slot.Tool3: case Slot.Tool4: return t == ItemType.Tool || t == ItemType.Torch;
                case Slot.Potion1: case Slot.Potion2: return t == ItemType.Consumable && item.m_shared.m_food <= 0f;
                case Slot.Food1: return t == ItemType.Consumable && item.m_shared.m_food > 0f;
                case Slot.Key1: case Slot.Key2: return t == ItemType.Misc && item.m_shared.m_name.Contains("key");
                case Slot.Ring1: case Slot.Ring2: return IsRing(item);
                case Slot.Wallet: return item.m_shared.m_name == "$item_coins";
                default: return false;
            }
        }

        public static bool Assign(Player p, Slot slot, ItemData item)
        {
            Inventory inv = p.GetInventory();
            if (!Accepts(p, slot, item) || !Open(p, slot) || !inv.ContainsItem(item)) return false;
            Vector2i cell = Cell(p, slot);
            ItemData there = inv.GetItemAt(cell.x, cell.y);
            if (there == item) return true;
            if (there != null)
            {
                if (p.IsItemEquiped(there)) p.UnequipItem(there, false);
                there.m_gridPos = item.m_gridPos;
            }
            item.m_gridPos = cell;
            if (Routed(slot) && !p.IsItemEquiped(item)) p.EquipItem(item, false);
            inv.Changed(false, false);
            return true;
        }

        public static bool TakeOut(Player p, Slot slot)
        {
            Inventory inv = p.GetInventory();
            Vector2i cell = Cell(p, slot);
            ItemData item = inv.GetItemAt(cell.x, cell.y);
            if (item == null) return false;
            Vector2i free = FreeMain(p);
            if (free.x < 0) return false;
            if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
            item.m_gridPos = free;
            inv.Changed(false, false);
            return true;
        }

        private static Vector2i FreeMain(Player p)
        {
            Inventory inv = p.GetInventory();
            int rows = Mathf.Min(TradeMechanics.PackRows(p), inv.GetHeight());
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        // The slot that a worn item's kind goes to, or -1.
        internal static int WornSlot(ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemType.Helmet: return (int)Slot.Helmet;
                case ItemType.Chest: return (int)Slot.Chest;
                case ItemType.Legs: return (int)Slot.Legs;
                case ItemType.Shoulder: return (int)Slot.Cape;
                case ItemType.Utility: return (int)Slot.Utility;
                case ItemType.Trinket: return (int)Slot.Trinket;
                default: return -1;
            }
        }

        //--- looks

        public static ItemData Item(Player p, Slot slot)
        {
            Vector2i c = Cell(p, slot);
            return p.GetInventory().GetItemAt(c.x, c.y);
        }

        public static bool Skinnable(ItemData item) => item != null && WornSlot(item) >= 0 && item.m_shared.m_itemType != ItemType.Trinket;

        public static bool CanHide(Slot slot) => slot == Slot.Helmet || slot == Slot.Cape;

        // The looks of the same kind: every such item the game has.
        public static IEnumerable<ItemData> Skins(ItemData item)
        {
            if (!Skinnable(item) || !ObjectDB.instance) yield break;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop && drop.m_itemData.m_shared.m_itemType == item.m_shared.m_itemType) yield return drop.m_itemData;
            }
        }

        // A look is unlocked once the local player has known its item.
        public static bool Unlocked(ItemData skin)
        {
            Player p = Player.m_localPlayer;
            return skin != null && p && p.IsKnownMaterial(skin.m_shared.m_name);
        }

        public static ItemData Look(Player p, ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(LookKey, out string look)) return null;
            if (look == "hidden") return Hidden;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(look) : null;
            return prefab ? prefab.GetComponent<ItemDrop>().m_itemData : null;
        }

        public static bool SameLook(ItemData a, ItemData b) => a != null && b != null && (a == b || a.m_dropPrefab != null && a.m_dropPrefab == b.m_dropPrefab);

        // Its rune item, added to the game's items.
        internal static void AddRune(ObjectDB db)
        {
            var go = new GameObject(RunePrefab);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "$pt_rune_guise";
            s.m_itemType = ItemType.Material;
            s.m_maxStackSize = 50;
            s.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = go;
            db.m_items.Add(go);
            db.UpdateRegisters();
        }

        public static int Runes(Player p) => p.GetInventory().CountItems(RuneName);

        private static string RuneName
        {
            get
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(RunePrefab) : null;
                return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";
            }
        }

        // Why the look cannot go on, as a key of its words, or null.
        public static string RefusalFor(Player p, ItemData item, ItemData skin, bool canHide)
        {
            if (!Skinnable(item)) return "unsupported";
            if (skin == Hidden) return canHide ? null : "cannotHide";
            if (skin == null || skin.m_shared.m_itemType != item.m_shared.m_itemType) return "invalid";
            if (!Unlocked(skin)) return "locked";
            return null;
        }

        public static string ApplyAll(Player p, List<(ItemData, ItemData, bool)> looks)
        {
            foreach ((ItemData item, ItemData skin, bool canHide) in looks)
            {
                string why = RefusalFor(p, item, skin, canHide);
                if (why != null) return why;
            }
            if (Runes(p) < looks.Count) return "noRunes";
            foreach ((ItemData item, ItemData skin, bool _) in looks)
                item.m_customData[LookKey] = skin == Hidden ? "hidden" : skin.m_dropPrefab.name;
            if (looks.Count > 0) p.GetInventory().RemoveItem(RuneName, looks.Count);
            return null;
        }

        public static void ResetItem(Player p, ItemData item) => item.m_customData.Remove(LookKey);
    }
}
