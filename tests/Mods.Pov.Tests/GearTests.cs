// Path of Valheiman's gear: held (its patches off) while the plug-in keeps the inventory; with the
// plug-in's own slots switched off, its gear rows under the pack are read as the plug-in's slot layout
// from the next main menu on, worn pieces go to their gear cells, and its wardrobe opens from the doll.
using System.Linq;
using HarmonyLib;
using LanlaNia.Inv;
using LanlaNia.Mods;
using PassiveTree.Gear;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = LanlaNia.Plugin;
using Slots = LanlaNia.Inv.Slots;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovGearTests
    {
        readonly GameFixture _game;
        public PovGearTests(GameFixture game) { _game = game; }

        static bool GearPatched() =>
            Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Any(i => i.Prefixes.Concat(i.Postfixes).Any(p => p.PatchMethod.DeclaringType == typeof(PassiveTree.Gear.Patches)));

        // Leaves the world, starts the main menu once the world is gone (the stand-in's logout brings
        // its menu up before the world's objects are destroyed) and comes back.
        internal static void MainMenu(GameFixture game)
        {
            Game.instance.Logout();
            game.Tick(3);
            Object.Destroy(FejdStartup.instance.transform.root.gameObject);
            game.Tick();
            FejdStartup.CreateMainMenu();
            game.Tick(2);
        }

        Player Relog()
        {
            MainMenu(_game);
            return _game.EnterWorld();
        }

        [Fact]
        public void ItsGearCellsAreThePlugInsLayoutWhenItsOwnSlotsAreOff()
        {
            _game.EnterWorld();
            Assert.True(PovGear.Ours);
            Assert.False(GearPatched());
            Assert.False(AzuModel.On);
            try
            {
                // The switch waits for the main menu.
                Plugin.PovOwnSlots.Value = false;
                _game.Tick(2);
                Assert.False(GearPatched());
                Player me = Relog();
                Assert.True(GearPatched());
                Assert.True(PovGear.Owns);
                _game.Tick(30);
                Inventory inv = me.GetInventory();
                // The pack's four rows, then three rows of its cells.
                Assert.Equal(7, inv.GetHeight());
                Assert.True(AzuModel.On);
                Assert.Equal(4, AzuModel.MainRows(inv));
                Assert.Equal(4, AzuModel.ToolCount);
                Assert.Equal(2, AzuModel.ArrowCount);
                Assert.Equal(2, AzuModel.RingCount);
                Assert.True(AzuModel.WalletAt(State.Cell(me, Slot.Wallet).x, State.Cell(me, Slot.Wallet).y));

                // A chest piece put on lies in its chest cell, the plug-in's chest slot.
                ItemDrop.ItemData chest = inv.GetAllItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);
                me.EquipItem(chest);
                _game.Tick(40);
                Assert.Equal(State.Cell(me, Slot.Chest), chest.m_gridPos);
                Assert.Equal(AzuModel.CellOfSlot(Slots.Chest), chest.m_gridPos);

                // Its wardrobe opens from the doll's looks button, on the chest piece, with its portrait.
                _game.Press(KeyCode.Tab);
                _game.Tick(20);
                Transform looks = InventoryGui.instance.GetComponentsInChildren<Transform>().First(t => t.name == "looksbtn");
                looks.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                _game.Tick(20);
                Assert.True(PovLooksView.Open);
                Transform dlg = InventoryGui.instance.GetComponentsInChildren<Transform>().First(t => t.name == "povlooks");
                Assert.Contains(dlg.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Leather tunic" || t.text.Contains(LanlaNia.Core.Loc.Item(chest.m_shared.m_name)));
                Assert.NotNull(dlg.GetComponentsInChildren<RawImage>().First(r => r.name == "shot").texture);
                Assert.Contains(dlg.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Select a look");     // its word, no look picked yet
                _game.Press(KeyCode.Tab);
                _game.Tick(20);
                Assert.False(PovLooksView.Open);
                me.UnequipItem(chest);
            }
            finally
            {
                Plugin.PovOwnSlots.Value = true;
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                Relog();
                _game.Tick(30);
            }
            Assert.True(PovGear.Ours);
            Assert.False(GearPatched());
        }
    }
}
