// Stand-in for Quick Stack Store's QuickStackStore.ButtonRenderer (not the mod): its buttons beside
// the inventory grids, made on the first update of the inventory screen and shown on every update.
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    public static class ButtonRenderer
    {
        internal static Button storeAllButton, quickStackToContainerButton, sortContainerButton, restockFromContainerButton,
            sortInventoryButton, quickStackAreaButton, restockAreaButton, favoritingTogglingButton;

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class MainButtonUpdate
        {
            static void Postfix(InventoryGui __instance) => UpdateInventoryGuiButtons(__instance);

            internal static void UpdateInventoryGuiButtons(InventoryGui gui)
            {
                if (!storeAllButton)
                {
                    // Six of the eight buttons get no click action, so pressing them does nothing
                    // in this stub, unlike Quick Stack Store, where those buttons store, quick
                    // stack, sort, restock or toggle favouriting.
                    storeAllButton = Make(gui.m_container, "storeAll", null);
                    quickStackToContainerButton = Make(gui.m_container, "quickStackToContainer", null);
                    sortContainerButton = Make(gui.m_container, "sortContainer", null);
                    restockFromContainerButton = Make(gui.m_container, "restockFromContainer", null);
                    sortInventoryButton = Make(gui.m_player, "sortInventory", null);
                    quickStackAreaButton = Make(gui.m_player, "quickStackArea", () => QuickStackModule.DoQuickStack(Player.m_localPlayer));
                    restockAreaButton = Make(gui.m_player, "restockArea", () => RestockModule.DoRestock(Player.m_localPlayer));
                    favoritingTogglingButton = Make(gui.m_player, "favoritingToggling", null);
                }
                foreach (Button b in new[] { storeAllButton, quickStackToContainerButton, sortContainerButton, restockFromContainerButton,
                             sortInventoryButton, quickStackAreaButton, restockAreaButton, favoritingTogglingButton })
                    b.gameObject.SetActive(true);
            }

            static Button Make(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
            {
                var go = new GameObject("QSS_" + name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                Button b = go.AddComponent<Button>();
                if (onClick != null) b.onClick.AddListener(onClick);
                return b;
            }
        }
    }
}
