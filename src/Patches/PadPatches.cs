using HarmonyLib;
using System;
using LanlaNia.Components;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{ 

// ===========================================================================
// (f) Controller. Two jobs:
//   1. Hand the gamepad over to the mod's own views (PadNav.Owns).
//   2. Keep the group highlight and the dragged item where they belong.
// ===========================================================================
[HarmonyPatch]
public static class PadPatches {

    // `private GameObject m_dragGo`, the item the cursor carries.
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners; the patches run on Unity's main thread, so one
    /// array serves every call without allocating.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Returning false skips the game's grid navigation for any grid the mod's navigator has taken
    /// over.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    static bool GridPad(InventoryGrid __instance) => !PadNav.Owns(__instance);

    /// <summary>
    /// While the mod's crafting view holds the pad, the game's recipe list must not also move on
    /// the same input.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
    static bool RecipePad() => !PadNav.Crafting;

    /// <summary>
    /// The game's build menu keeps its own navigation unless the mod's build menu is active with
    /// the pad on, and never while the mod's build view owns the pad.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(BuildUi), "NavigationUpdate")]
    static bool BuildPad() => (!Core.Prefs.BuildMenu.Active || !Core.Pad.On) && !Hud.BuildMenuView.PadOwns;

    // While the mod drives the gamepad, the game's own gamepad cursor inside
    // the inventory window is skipped.
    [HarmonyPrefix, HarmonyPatch(typeof(UIGamePad), "Update")]
    static bool GamePad(UIGamePad __instance) {
        // With no mod pad mode running, the game's cursor always runs as usual.
        if (!PadNav.Active && !PadNav.Crafting && !PadScope.Busy)
            return true;
        var gui = InventoryGui.instance;
        // Only cursors under the inventory window are skipped; gamepad cursors in other windows
        // keep working.
        return gui == null || !__instance.transform.IsChildOf(gui.transform);
    }

    // The group outline of the inventory window is drawn through a
    // CanvasGroup at the configured strength and never blocks raycasts.
    [HarmonyPostfix, HarmonyPatch(typeof(UIGroupHandler), "Update")]
    static void GroupGlow(UIGroupHandler __instance) {
        var go = __instance.m_enableWhenActiveAndGamepad;
        // The Unity null check also catches a destroyed object; hidden outlines are left alone so
        // that the alpha is not touched while off.
        if (!go || !go.activeSelf || !Plugin.Active || !Core.Prefs.Inventory.Active) return;
        var gui = InventoryGui.instance;
        // Group handlers outside the inventory window keep the game's look.
        if (gui == null || Array.IndexOf(gui.m_uiGroups, __instance) < 0) return;
        var cg = go.GetComponent<CanvasGroup>(); if (!cg) cg = go.AddComponent<CanvasGroup>();
        var alpha = Plugin.PadGroupGlow.Value;
        // Values are written only on change to avoid dirtying the canvas every frame.
        if (cg.alpha != alpha) cg.alpha = alpha;
        if (cg.blocksRaycasts) cg.blocksRaycasts = false;
    }

    // The dragged item follows the focused element, just above its top
    // right corner.
    [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    static void Drag(InventoryGui __instance) {
        // Mouse dragging keeps the game's own placement.
        if (!PadNav.Active) return;
        var go = DragGo.Invoke(__instance);
        var rt = PadNav.FocusRt;
        if (!go || !rt) return;
        rt.GetWorldCorners(Corners);
        // Corner index 2 is the top right in world space; the 8 units lift the item clear of the
        // element.
        go.transform.position = new Vector3(Corners[2].x, Corners[2].y + 8f, 0f);
    }
}
}
