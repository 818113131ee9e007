// Stand-in for Epic Loot's EpicLoot.API (not the mod): the entry points other mods call. Inventory
// providers registered here are asked by the enchanting table for the items it may use; the magic
// item background is the rarity-coloured backdrop the mod puts behind a magic item's slot.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public static class API
    {
        internal sealed class Provider
        {
            public Func<List<ItemDrop.ItemData>> Items;
            public Func<string, int> Count;
            public Func<ItemDrop.ItemData, int, int> TakeExact;
        }

        internal static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();

        // A second registration under the same id is refused.
        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count,
            Func<string, int, int> take, Func<ItemDrop.ItemData, int, int> takeExact)
        {
            if (Providers.ContainsKey(id)) return false;
            Providers[id] = new Provider { Items = items, Count = count, TakeExact = takeExact };
            return true;
        }

        public const string MagicBackgroundName = "magicItem";

        // Shows the rarity backdrop behind a magic item's slot and hides it for any other item;
        // true when the slot shows one.
        public static bool ApplyMagicItemBackground(GameObject slotRoot, ItemDrop.ItemData item, bool inventoryGrid)
        {
            if (!slotRoot) return false;
            Transform bg = slotRoot.transform.Find(MagicBackgroundName);
            bool magic = item != null && item.IsMagic();
            if (!magic)
            {
                if (bg) bg.gameObject.SetActive(false);
                return false;
            }
            if (!bg)
            {
                var go = new GameObject(MagicBackgroundName);
                go.AddComponent<RectTransform>();
                go.transform.SetParent(slotRoot.transform, false);
                go.AddComponent<Image>();
                go.transform.SetAsFirstSibling();
                bg = go.transform;
            }
            bg.gameObject.SetActive(true);
            bg.GetComponent<Image>().color = ItemDataExtensions.GetRarityColor(item);
            return true;
        }

        // After the game fills an inventory grid, each cell with a magic item gets its backdrop.
        internal static void AfterGridUpdate(Inventory ___m_inventory, List<InventoryElement> ___m_elements)
        {
            if (___m_inventory == null) return;
            int w = ___m_inventory.GetWidth();
            for (int i = 0; i < ___m_elements.Count; i++)
            {
                InventoryElement e = ___m_elements[i];
                if (!e) continue;
                ItemDrop.ItemData item = ___m_inventory.GetItemAt(i % w, i / w);
                ApplyMagicItemBackground(e.gameObject, item, true);
            }
        }
    }
}
