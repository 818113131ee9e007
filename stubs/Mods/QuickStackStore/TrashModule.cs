// Stand-in for Quick Stack Store's QuickStackStore.TrashModule (not the mod): its trash can beside
// the player's grid, made on the first update of the inventory screen and shown on every update.
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    public static class TrashModule
    {
        internal static Transform trashRoot;

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class TrashItemsPatches
        {
            static void Postfix(InventoryGui __instance) => UpdateTrashCanUI(__instance);

            internal static void UpdateTrashCanUI(InventoryGui gui)
            {
                if (!trashRoot)
                {
                    trashRoot = new GameObject("QSS_Trash", typeof(RectTransform)).transform;
                    trashRoot.SetParent(gui.m_player, false);
                }
                trashRoot.gameObject.SetActive(true);
            }
        }
    }
}
