// Stand-in for InputTweaks' plug-in class and its inventory patch (not the mod): loaded under its
// GUID, it moves a focus over the inventory's cells with the arrow keys (Page Up / Page Down switch
// between the chest and the bag, Enter presses the focused cell) from cell lists it collects once
// and keeps until they are emptied.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InputTweaks
{
    [BepInPlugin("com.exampleauthor.inputtweaks", "InputTweaks", "1.0.0")]
    public class InputTweaks : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("com.exampleauthor.inputtweaks").Patch(AccessTools.Method(typeof(InventoryGui), "Update"),
                postfix: new HarmonyMethod(typeof(InventoryGuiPatch), nameof(InventoryGuiPatch.UpdatePostfix)));
        }

        public static class InventoryGuiPatch
        {
            public static List<InventoryButton> PlayerButtons = new List<InventoryButton>();
            public static List<InventoryButton> ContainerButtons = new List<InventoryButton>();
            static InventoryButton _focus;

            public static void UpdatePostfix(InventoryGui __instance)
            {
                if (!InventoryGui.IsVisible()) { _focus = null; return; }
                int dx = (Input.GetKeyDown(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1 : 0);
                int dy = (Input.GetKeyDown(KeyCode.DownArrow) ? 1 : 0) - (Input.GetKeyDown(KeyCode.UpArrow) ? 1 : 0);
                bool toChest = Input.GetKeyDown(KeyCode.PageUp) && __instance.IsContainerOpen();
                bool toBag = Input.GetKeyDown(KeyCode.PageDown);
                bool press = Input.GetKeyDown(KeyCode.Return);
                if (dx == 0 && dy == 0 && !toChest && !toBag && !press) return;

                if (PlayerButtons.Count == 0) CollectInventoryButtons(__instance.m_playerGrid, PlayerButtons);
                if (__instance.IsContainerOpen() && ContainerButtons.Count == 0) CollectInventoryButtons(__instance.ContainerGrid, ContainerButtons);

                List<InventoryButton> list = toChest ? ContainerButtons : toBag ? PlayerButtons
                    : _focus != null && ContainerButtons.Contains(_focus) ? ContainerButtons : PlayerButtons;
                // A focus whose cell left the list goes on from the cell now at its place.
                if (_focus != null && !list.Contains(_focus))
                    _focus = list.Find(b => b.position.x == _focus.position.x && b.position.y == _focus.position.y);
                if (_focus == null || toChest || toBag)
                {
                    Focus(list.Count > 0 ? list[0] : null);
                    return;
                }
                if (press)
                {
                    _focus.inputHandler.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                    return;
                }
                Vector2i to = new Vector2i(_focus.position.x + dx, _focus.position.y + dy);
                foreach (InventoryButton b in list)
                    if (b.position.x == to.x && b.position.y == to.y) { Focus(b); return; }
            }

            static void Focus(InventoryButton b)
            {
                if (_focus != null && _focus.inputHandler) _focus.inputHandler.OnPointerExit(new PointerEventData(EventSystem.current));
                _focus = b;
                if (b != null) b.inputHandler.OnPointerEnter(new PointerEventData(EventSystem.current));
            }

            // The grid's shown cells, in the grid's order.
            public static void CollectInventoryButtons(InventoryGrid grid, List<InventoryButton> buttons)
            {
                foreach (InventoryElement e in grid.GetComponentsInChildren<InventoryElement>())
                {
                    UIInputHandler h = e.GetComponent<UIInputHandler>();
                    if (h) buttons.Add(new InventoryButton { inputHandler = h, position = e.Position });
                }
            }
        }
    }
}
