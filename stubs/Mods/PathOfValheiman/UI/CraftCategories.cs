// Stand-in for Path of Valheiman's PassiveTree.UI.CraftCategories (not the mod): its patch that heads the
// game's recipe list with one category a kind of item the list holds (PT_Category_<kind>), made anew
// each time the game lists the recipes.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    public static class CraftCategories
    {
        private static readonly AccessTools.FieldRef<InventoryGui, RectTransform> ListRoot = AccessTools.FieldRefAccess<InventoryGui, RectTransform>("m_recipeListRoot");

        private static void Postfix(InventoryGui __instance, List<Recipe> recipes)
        {
            RectTransform root = ListRoot(__instance);
            for (int i = root.childCount - 1; i >= 0; i--)
                if (root.GetChild(i).name.StartsWith("PT_Category_")) Object.Destroy(root.GetChild(i).gameObject);
            var kinds = new HashSet<ItemDrop.ItemData.ItemType>();
            foreach (Recipe r in recipes)
                if (r.m_item && kinds.Add(r.m_item.m_itemData.m_shared.m_itemType))
                    new GameObject("PT_Category_" + r.m_item.m_itemData.m_shared.m_itemType, typeof(RectTransform)).transform.SetParent(root, false);
        }
    }
}
