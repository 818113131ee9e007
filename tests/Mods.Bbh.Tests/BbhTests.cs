// BowsBeforeHoes loaded: its quiver is worn in the doll's quiver slot with its contents beside it,
// a right click picks an arrow through the mod's quiver, the cells carry the mod's key captions
// and follow its modifier, and the mod's own arrow bar is hidden and out of the pad groups.
using System.Linq;
using BepInEx.Configuration;
using BowsBeforeHoes;
using BowsBeforeHoes.Extensions;
using BowsBeforeHoes.QuiverDisplay;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class BbhTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();

        public BbhTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // The mod's quiver, from the console's spawn as the player gets one ("p" picks it up).
        ItemDrop.ItemData NewQuiver()
        {
            // Cheats are toggled on for the spawn only when they were off, then toggled back.
            bool was = Terminal.m_cheat;
            if (!was) global::Console.instance.RunLine("devcommands");
            global::Console.instance.RunLine("spawn BBH_Quiver 1 1 0.5 p");
            if (!was) global::Console.instance.RunLine("devcommands");
            return Inv.GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == "BBH_Quiver");
        }

        // The plug-in's cells of the worn quiver's contents.
        static InventoryGrid ContentsGrid(Inventory contents) =>
            InventoryGui.instance.GetComponentsInChildren<InventoryGrid>(false).Single(g => g.GetInventory() == contents);

        /// <summary>
        /// Only active captions count, so the text of a hidden cell cannot satisfy the asserts.
        /// </summary>
        static string[] Texts(Component c) => c.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).ToArray();

        [Fact]
        public void TheQuiverIsWornOnTheDollWithItsContentsAndARightClickPicksAnArrow()
        {
            var quiver = NewQuiver();
            try
            {
                _p.UseItem(null, quiver, true);
                _g.Tick(5);
                Assert.Equal(Slots.SlotCell(Inv, Slots.Quiver), quiver.m_gridPos);
                // The mod's inventory for the worn quiver, reached through its extension on
                // Player.
                Inventory contents = _p.GetQuiverBarInventory();
                var wood = contents.AddItem("ArrowWood", 20, 1, 0, 0L, "");
                // A clone with its own stack of 10 at (1, 0) makes a second stack of the same
                // arrows, so the asserts can tell which stack the click picked.
                var more = wood.Clone(); more.m_stack = 10; Assert.True(contents.AddItem(more, new Vector2i(1, 0)));
                _g.Press(KeyCode.Tab);
                _g.Tick(5);
                var grid = ContentsGrid(contents);
                var cell = grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == 1 && e.Position.y == 0);
                // A right pointer-down is sent straight to the handler of the cell at (1, 0),
                // which is the clone's cell.
                cell.GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
                Assert.True(more.m_equipped);
                Assert.False(wood.m_equipped);
            }
            finally
            {
                if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
                _p.UnequipItem(quiver); Inv.RemoveItem(quiver); _g.Tick(5);
            }
        }

        [Fact]
        public void TheCellsCarryTheModsKeysAndItsBarIsHiddenAndOutOfThePadGroups()
        {
            var quiver = NewQuiver();
            try
            {
                _p.UseItem(null, quiver, true);
                _g.Tick(5);
                Inventory contents = _p.GetQuiverBarInventory();
                _g.Press(KeyCode.Tab);
                _g.Tick(5);
                // LeftShift is the mod's modifier here, as the finally block restores it.
                Assert.Contains("LeftShift+1", Texts(ContentsGrid(contents)));
                BowsBeforeHoesPlugin.configHotkeysModifier.Value = new KeyboardShortcut(KeyCode.RightControl);
                // Three ticks after the modifier changes, the open cells must show the new
                // modifier and not the old one.
                _g.Tick(3);
                Assert.Contains("RightControl+2", Texts(ContentsGrid(contents)));
                Assert.DoesNotContain("LeftShift+2", Texts(ContentsGrid(contents)));

                // Unity's bool test means the mod's hotkey bar must exist and not be destroyed,
                // while an alpha of 0 keeps it invisible.
                Assert.True(Quiver.HotkeysRect);
                Assert.Equal(0f, Quiver.HotkeysRect.GetComponent<CanvasGroup>().alpha);
                Assert.DoesNotContain(Quiver.HotkeysGrid.m_uiGroup, InventoryGui.instance.m_uiGroups);
            }
            finally
            {
                // The modifier goes back to LeftShift before the window closes, so later tests see
                // the default captions.
                BowsBeforeHoesPlugin.configHotkeysModifier.Value = new KeyboardShortcut(KeyCode.LeftShift);
                if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
                _p.UnequipItem(quiver); Inv.RemoveItem(quiver); _g.Tick(5);
            }
        }
    }
}
