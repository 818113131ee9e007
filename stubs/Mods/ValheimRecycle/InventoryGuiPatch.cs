// Stand-in for Valheim Recycle's InventoryGuiPatch (not the mod): its patches on the crafting panel.
// On its tab the recipe list holds the carried items that have a recipe; the craft button recycles
// the selected one, asking first in the game's popup for an equipped or hotbar item unless
// skipPopup is set. A recycle returns the share of the recipe's materials at the item's quality
// and takes the item down a level, or away at level 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimRecycle
{
    [HarmonyPatch(typeof(InventoryGui))]
    public static class InventoryGuiPatch
    {
        public static bool skipPopup;

        static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        static readonly Type Pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
        static readonly ConstructorInfo NewPair = AccessTools.Constructor(Pair, new[] { typeof(Recipe), typeof(ItemDrop.ItemData), typeof(GameObject), typeof(bool) });
        static readonly MethodInfo UpdatePanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
        static readonly MethodInfo CraftPressed = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");

        internal static void UpdateCraftingPanel(InventoryGui gui) => UpdatePanel.Invoke(gui, new object[] { false });

        static ItemDrop.ItemData SelectedItem(InventoryGui gui) => (ItemDrop.ItemData)AccessTools.Property(Pair, "ItemData").GetValue(Selected.GetValue(gui));

        [HarmonyPostfix, HarmonyPatch("Awake")]
        static void Awake(InventoryGui __instance) => ValheimRecyclePlugin.Instance.MakeTab(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(InventoryGui.OnTabCraftPressed))]
        static void TabCraft() => ValheimRecyclePlugin.IsRecycleTabActive = false;

        [HarmonyPrefix, HarmonyPatch(nameof(InventoryGui.OnTabUpgradePressed))]
        static void TabUpgrade() => ValheimRecyclePlugin.IsRecycleTabActive = false;

        [HarmonyPostfix, HarmonyPatch(nameof(InventoryGui.Hide))]
        static void Hide() => ValheimRecyclePlugin.IsRecycleTabActive = false;

        // The tab is there at a crafting station.
        [HarmonyPrefix, HarmonyPatch("UpdateCraftingPanel")]
        static void Panel()
        {
            Player player = Player.m_localPlayer;
            bool station = player && player.GetCurrentCraftingStation();
            if (!station) ValheimRecyclePlugin.IsRecycleTabActive = false;
            GameObject tab = ValheimRecyclePlugin.Instance.recycleObject;
            if (tab && tab.activeSelf != station) tab.SetActive(station);
        }

        [HarmonyPostfix, HarmonyPatch("UpdateRecipeList")]
        static void RecipeList(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            if (!ValheimRecyclePlugin.IsRecycleTabActive || !player) return;
            IList list = (IList)Available.GetValue(__instance);
            foreach (object pair in list)
            {
                GameObject element = (GameObject)AccessTools.Property(Pair, "InterfaceElement").GetValue(pair);
                if (element) UnityEngine.Object.Destroy(element);
            }
            list.Clear();
            bool all = ValheimRecyclePlugin.Instance.showEquippedAndHotbar.Value;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (!recipe || !recipe.m_item || (!all && (player.IsItemEquiped(item) || item.m_gridPos.y == 0))) continue;
                list.Add(NewPair.Invoke(new object[] { recipe, item, null, true }));
            }
        }

        [HarmonyPostfix, HarmonyPatch("UpdateRecipe")]
        static void CraftButton(InventoryGui __instance)
        {
            if (ValheimRecyclePlugin.IsRecycleTabActive) __instance.m_craftButton.interactable = SelectedItem(__instance) != null;
        }

        [HarmonyPrefix, HarmonyPatch("OnCraftPressed")]
        static bool Craft(InventoryGui __instance)
        {
            if (!ValheimRecyclePlugin.IsRecycleTabActive) return true;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = SelectedItem(__instance);
            if (!player || item == null || !player.GetInventory().ContainsItem(item)) return false;
            if (!skipPopup && (player.IsItemEquiped(item) || item.m_gridPos.y == 0))
            {
                UnifiedPopup.Push(new YesNoPopup("Recycle", "Recycle " + Localization.instance.Localize(item.m_shared.m_name) + "?", () =>
                {
                    UnifiedPopup.Pop();
                    skipPopup = true;
                    try { CraftPressed.Invoke(__instance, null); } finally { skipPopup = false; }
                }, UnifiedPopup.Pop));
                return false;
            }
            Recycle(__instance, player, item);
            return false;
        }

        static void Recycle(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (!req.m_resItem || req.m_upgraderResource) continue;
                int amount = (int)Math.Round(ValheimRecyclePlugin.Instance.resourceMultiplier.Value * req.GetAmount(item.m_quality));
                if (amount > 0 && inv.AddItem(req.m_resItem.gameObject.name, amount, 1, 0, 0L, "") == null)
                    UnityEngine.Object.Instantiate(req.m_resItem.gameObject, player.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(amount);
                if (recipe.m_requireOnlyOneIngredient) break;
            }
            if (item.m_quality > 1) item.m_quality--;
            else
            {
                player.UnequipItem(item, false);
                inv.RemoveItem(item);
            }
            UpdateCraftingPanel(gui);
        }
    }
}
