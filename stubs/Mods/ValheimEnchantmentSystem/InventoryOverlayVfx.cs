// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.InventoryOverlayVfx (not the
// mod): its own "+N" label (a VES_Level child) on the cells of enchanted items, painted after each grid
// update; UpdateGrid repaints the open inventory's grids.
using HarmonyLib;
using ItemDataManager;
using UnityEngine;
using UnityEngine.UI;

namespace kg.ValheimEnchantmentSystem
{
    public static class InventoryOverlayVfx
    {
        public static void UpdateGrid()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            ApplyInventoryGridVisuals(gui.m_playerGrid);
            ApplyInventoryGridVisuals(Traverse.Create(gui).Field("m_containerGrid").GetValue<InventoryGrid>());
        }

        static void ApplyInventoryGridVisuals(InventoryGrid grid)
        {
            Inventory inv = grid ? grid.GetInventory() : null;
            if (inv == null) return;
            foreach (InventoryElement e in grid.GetComponentsInChildren<InventoryElement>(true))
            {
                ItemDrop.ItemData item = inv.GetItemAt(e.Position.x, e.Position.y);
                int level = item != null ? item.Data().Get<Enchantment_Core.Enchanted>()?.level ?? 0 : 0;
                Transform label = e.transform.Find("VES_Level");
                if (level <= 0) { if (label) label.gameObject.SetActive(false); continue; }
                if (!label)
                {
                    label = new GameObject("VES_Level").transform;
                    label.SetParent(e.transform, false);
                    label.gameObject.AddComponent<Text>();
                }
                label.GetComponent<Text>().text = "+" + level;
                label.gameObject.SetActive(true);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        static class AfterGridUpdate
        {
            static void Postfix(InventoryGrid __instance) => ApplyInventoryGridVisuals(__instance);
        }
    }
}
