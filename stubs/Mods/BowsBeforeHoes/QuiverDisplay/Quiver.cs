// Stand-in for BowsBeforeHoes' BowsBeforeHoes.QuiverDisplay.Quiver (not the mod): the arrow bar on
// the HUD that shows the worn quiver's cells (made the first time a quiver is worn, its grid joined
// to the inventory's pad groups), and each cell's key caption.
using BowsBeforeHoes.Extensions;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes.QuiverDisplay
{
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Quiver
    {
        public static RectTransform HotkeysRect;
        public static InventoryGrid HotkeysGrid;

        static string GetBindingLabel(int index)
        {
            KeyCode mod = BowsBeforeHoesPlugin.configHotkeysModifier.Value.MainKey;
            return (mod == KeyCode.None ? "" : mod + "+") + (index + 1);
        }

        static void CreateArrowBar()
        {
            HotkeysRect = (RectTransform)new GameObject("BBH_QuiverHotkeys", typeof(RectTransform)).transform;
            HotkeysRect.SetParent(Hud.instance.m_rootObject.transform, false);
            HotkeysGrid = new GameObject("BBH_QuiverGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
            HotkeysGrid.transform.SetParent(HotkeysRect, false);
            InventoryGui gui = InventoryGui.instance;
            var groups = new UIGroupHandler[gui.m_uiGroups.Length + 1];
            gui.m_uiGroups.CopyTo(groups, 0);
            groups[groups.Length - 1] = HotkeysGrid.m_uiGroup;
            gui.m_uiGroups = groups;
        }

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Hud.instance || !InventoryGui.instance) return;
            Inventory inv = __instance.GetQuiverBarInventory();
            if (inv == null) return;
            if (!HotkeysRect) CreateArrowBar();
            HotkeysGrid.UpdateInventory(inv, __instance, null);
        }
    }
}
