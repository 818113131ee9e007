// Stand-in for Recycle_N_Reclaim's Reclaimer (not the mod): the analysis of what each carried item
// with a recipe gives back at the recycling rate (per batch the recipe makes, at the item's
// quality) and why it cannot be reclaimed, and the inventory changes that reclaim one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public static class Reclaimer
    {
        public static List<RecyclingAnalysisContext> GetRecyclingAnalysisForInventory(Inventory inventory, Player player)
        {
            var found = new List<RecyclingAnalysisContext>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (!recipe || !recipe.m_item) continue;
                var context = new RecyclingAnalysisContext(item, recipe);
                int batches = item.m_stack / Math.Max(1, recipe.m_amount);
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (!req.m_resItem) continue;
                    int amount = (int)Math.Floor(req.GetAmount(item.m_quality) * batches * Recycle_N_ReclaimPlugin.RecyclingRate.Value);
                    context.Entries.Add(new RecyclingAnalysisContext.ReclaimingYieldEntry(req.m_resItem.gameObject, amount));
                }
                if (player.IsItemEquiped(item)) context.RecyclingImpediments.Add("<color=red>Equipped</color> items can't be reclaimed");
                CraftingStation station = player.GetCurrentCraftingStation();
                if (recipe.m_craftingStation && (!station || station.m_name != recipe.m_craftingStation.m_name))
                    context.RecyclingImpediments.Add("Needs a <b>" + Localization.instance.Localize(recipe.m_craftingStation.m_name) + "</b> at hand");
                if (batches == 0) context.RecyclingImpediments.Add("Needs a stack of <b>" + recipe.m_amount + "</b>");
                found.Add(context);
            }
            return found;
        }

        // Adds the yield to the inventory (any that does not fit is dropped beside the player) and,
        // with takeItem, takes the reclaimed batches of the item away.
        public static void DoInventoryChanges(RecyclingAnalysisContext context, Inventory inventory, Player player, bool takeItem)
        {
            foreach (RecyclingAnalysisContext.ReclaimingYieldEntry entry in context.Entries)
            {
                if (entry.Amount <= 0) continue;
                if (inventory.AddItem(entry.Prefab.name, entry.Amount, 1, 0, 0L, "") == null)
                    UnityEngine.Object.Instantiate(entry.Prefab, player.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(entry.Amount);
            }
            if (!takeItem) return;
            int taken = context.Item.m_stack / Math.Max(1, context.Recipe.m_amount) * Math.Max(1, context.Recipe.m_amount);
            if (taken >= context.Item.m_stack) inventory.RemoveItem(context.Item);
            else inventory.RemoveItem(context.Item, taken);
        }
    }
}
