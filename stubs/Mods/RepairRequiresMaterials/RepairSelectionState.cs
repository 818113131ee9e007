// Stand-in for RepairRequiresMaterials' RepairSelectionState (not the mod): the worn items the
// player's current station can repair, which one is selected, and the preview of its repair.
using System.Collections.Generic;
using UnityEngine;

namespace RepairRequiresMaterials
{
    public static class RepairSelectionState
    {
        static int s_selected;

        public static int CandidateCount => Player.m_localPlayer ? Candidates(Player.m_localPlayer).Count : 0;

        public static int SelectedIndex
        {
            get { int n = CandidateCount; return n == 0 ? 0 : Mathf.Clamp(s_selected, 0, n - 1); }
        }

        // The selected item's repair; with requireAffordable, only one the player can pay for.
        public static bool TryGetSelectedPreview(Player player, out RepairPreview preview, bool requireAffordable)
        {
            preview = null;
            List<ItemDrop.ItemData> items = Candidates(player);
            if (items.Count == 0) return false;
            ItemDrop.ItemData item = items[Mathf.Clamp(s_selected, 0, items.Count - 1)];
            preview = new RepairPreview(player, item, ObjectDB.instance.GetRecipe(item));
            return !requireAffordable || preview.Costs.TrueForAll(c => c.AvailableAmount >= c.RequiredAmount);
        }

        public static void SelectOffset(Player player, int offset)
        {
            int n = Candidates(player).Count;
            if (n > 0) s_selected = ((Mathf.Clamp(s_selected, 0, n - 1) + offset) % n + n) % n;
        }

        // Worn items in the bag whose recipe is made at the station the player stands at.
        static List<ItemDrop.ItemData> Candidates(Player player)
        {
            var items = new List<ItemDrop.ItemData>();
            CraftingStation station = player.GetCurrentCraftingStation();
            if (!station) return items;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe && recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name) items.Add(item);
            }
            return items;
        }
    }
}
