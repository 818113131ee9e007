// Path of Valheiman's extra trinket seats, shown as custom slots of the doll as far as its seat talent
// goes, each cell drawing the trinket that sits there (its own seats hidden); its loot filter window, opened
// from a character tab.
using System.Linq;
using LanlaNia.Inv;
using PassiveTree;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovTabsTests
    {
        readonly GameFixture _game;
        public PovTabsTests(GameFixture game) { _game = game; }

        static ItemDrop.ItemData Trinket(Inventory inv, string name) => PovBeltTests.Carried(inv, name, ItemDrop.ItemData.ItemType.Trinket);

        [Fact]
        public void ItsTrinketSeatsAreCustomSlotsAndItsLootFilterACharacterTab()
        {
            Player me = _game.EnterWorld();
            Inventory inv = me.GetInventory();
            StatSet stats = Progress.Current.Stats;
            ItemDrop.ItemData main = Trinket(inv, "$pt_test_trinket_a"), more = Trinket(inv, "$pt_test_trinket_b");
            try
            {
                _game.Tick(2);
                string[] Seats() => CustomStore.LinkedShown.Where(d => d.Id.StartsWith("trinket")).Select(d => d.Id).ToArray();
                Assert.Empty(Seats());
                stats.Set(PassiveTree.Stat.TrinketSeats, 2f);
                _game.Tick(2);
                Assert.Equal(new[] { "trinket1", "trinket2" }, Seats());

                me.EquipItem(main);
                me.EquipItem(more);
                _game.Tick(2);
                Assert.Equal(new[] { more }, Trinkets.extra);

                // The first seat's cell draws the trinket worn there, the second stays empty.
                _game.Press(KeyCode.Tab);
                _game.Tick(20);
                bool Drawn(string id) => InventoryGui.instance.GetComponentsInChildren<Transform>()
                    .First(t => t.name == "LanlaNia_Link" + CustomStore.LinkedShown.FindIndex(d => d.Id == id))
                    .GetComponentsInChildren<UnityEngine.UI.Image>().Any(i => i.name == "icon" && i.enabled);
                Assert.True(Drawn("trinket1"));
                Assert.False(Drawn("trinket2"));

                // Its own seats beside the game's player panel are hidden under the plug-in's inventory.
                Transform own = InventoryGui.instance.m_player.Find("PT_TrinketSeats");
                Assert.Equal(2, own.Cast<Transform>().Count(t => t.gameObject.activeSelf));
                CanvasGroup hidden = own.GetComponent<CanvasGroup>();
                Assert.Equal(0f, hidden.alpha);
                Assert.False(hidden.blocksRaycasts);

                // The loot filter tab opens and closes its window and shows it open.
                var tab = Object.FindObjectsByType(typeof(RectTransform), FindObjectsSortMode.None).Cast<RectTransform>()
                    .Where(r => r.name == "tabs").SelectMany(r => r.GetComponentsInChildren<TextMeshProUGUI>(true))
                    .Single(t => t.text == "Loot Filter").transform.parent;
                Assert.True(tab.gameObject.activeInHierarchy);
                tab.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                _game.Tick(2);
                Assert.True(LootFilterWindow.IsOpen);
                tab.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                _game.Tick(2);
                Assert.False(LootFilterWindow.IsOpen);
            }
            finally
            {
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                me.UnequipItem(more);
                me.UnequipItem(main);
                inv.RemoveItem(main);
                inv.RemoveItem(more);
                stats.Set(PassiveTree.Stat.TrinketSeats, 0f);
                _game.Tick(20);
            }
        }
    }
}
