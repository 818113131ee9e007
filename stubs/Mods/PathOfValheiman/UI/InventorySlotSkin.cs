// Stand-in for Path of Valheiman's PassiveTree.UI.InventorySlotSkin (not the mod): its patch that frames
// each cell of an inventory grid in the rarity of the item there, after the game draws the grid.
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree.UI
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class InventorySlotSkin
    {
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            Inventory inv = __instance.GetInventory();
            if (inv == null) return;
            foreach (InventoryElement e in Elements(__instance))
            {
                if (!e || !e.m_button) continue;
                Rarity.Style style = Rarity.Of(inv.GetItemAt(e.Position.x, e.Position.y));
                if (style == null) InventorySlotFrame.Disable(e.m_button);
                else InventorySlotFrame.Show(e.m_button, UiKit.InventorySlot(style.Id, false));
            }
        }
    }
}
