// Valheim Recycle loaded: its Recycle tab in the plug-in's crafting panel, the amounts it returns,
// and the plug-in's confirm dialog in place of its popup.
using System.Collections.Generic;
using System.Linq;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class RecycleTests
    {
        readonly GameFixture _game;
        public RecycleTests(GameFixture game) { _game = game; }

        static Transform Gui => InventoryGui.instance.transform;

        static IEnumerable<Transform> Rows() => Spot.All(Gui)
            .Where(t => t.name.StartsWith("row") && t.gameObject.activeInHierarchy && t.Find("n") && t.Find("n").gameObject.activeSelf);

        static Transform Row(string name) => Rows().First(t => t.Find("n").GetComponent<TMP_Text>().text.Contains(name));

        // A wooden shield put into the inventory at that cell.
        internal static ItemDrop.ItemData Shield(Inventory inv, int x, int y)
        {
            ItemDrop.ItemData it = ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab("ShieldWood");
            Assert.True(inv.AddItem(it, new Vector2i(x, y)));
            return it;
        }

        [Fact]
        public void ItsTabShowsWhatARecycleReturnsAndTheConfirmDialogReplacesItsPopup()
        {
            using var s = new Spot(_game, 3400);
            Inventory inv = s.Player.GetInventory();
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            s.Tick(2);
            int wood = inv.CountItems("$item_wood");
            int top = Enumerable.Range(0, inv.GetWidth()).First(x => inv.GetItemAt(x, 0) == null);
            ItemDrop.ItemData onBar = Shield(inv, top, 0);
            try
            {
                s.Press(KeyCode.E);
                s.Tick(30);
                Transform tab = Spot.Find(Gui, "craft/tab2");
                Assert.True(tab.gameObject.activeSelf);
                Spot.Click(tab);
                s.Tick(5);
                Spot.Click(Row(Loc.Item("$item_shield_wood")));
                s.Tick(5);
                // Half of the shield's 10 wood.
                Transform chip = Spot.Find(Gui, "craft/chip0");
                Assert.Contains("+5", Spot.Text(chip));
                Assert.Contains(Loc.Item("$item_wood"), Spot.Text(chip));

                // A hotbar item asks first, in the plug-in's dialog and not in the mod's popup.
                Spot.Click(Spot.Find(Gui, "craft/craft"));
                s.Tick(3);
                Transform ask = Spot.Find(Gui, "LanlaNia_Dialogs/recycle");
                Assert.True(ask.gameObject.activeInHierarchy);
                Assert.False(UnifiedPopup.IsVisible());
                Assert.True(inv.ContainsItem(onBar));
                Spot.Click(Spot.Find(ask, "go"));
                s.Tick(3);
                Assert.False(inv.ContainsItem(onBar));
                Assert.Equal(wood + 5, inv.CountItems("$item_wood"));
                Assert.False(UnifiedPopup.IsVisible());

                // One further down goes at once (the tab, picked again, lists it).
                ItemDrop.ItemData inBag = Shield(inv, 0, 2);
                Spot.Click(tab);
                s.Tick(5);
                Spot.Click(Row(Loc.Item("$item_shield_wood")));
                s.Tick(5);
                Spot.Click(Spot.Find(Gui, "craft/craft"));
                s.Tick(3);
                Assert.False(inv.ContainsItem(inBag));
                Assert.False(ask.gameObject.activeInHierarchy);
                Assert.Equal(wood + 10, inv.CountItems("$item_wood"));

                // The list rebuilt under the dialog with the asked-for item gone: the dialog
                // drops, and the row the list falls back to is not broken down unasked.
                ItemDrop.ItemData gone = Shield(inv, top, 0);
                Spot.Click(tab);
                s.Tick(5);
                Spot.Click(Row(Loc.Item("$item_shield_wood")));
                s.Tick(5);
                Spot.Click(Spot.Find(Gui, "craft/craft"));
                s.Tick(3);
                Assert.True(ask.gameObject.activeInHierarchy);
                Shield(inv, 0, 2);
                inv.RemoveItem(gone);
                LanlaNia.Mods.Recycle.Refresh();
                s.Tick(30);
                Assert.False(ask.gameObject.activeInHierarchy);
                List<ItemDrop.ItemData> held = inv.GetAllItems().ToList();
                Spot.Click(Spot.Find(ask, "go"));
                s.Tick(3);
                Assert.All(held, it => Assert.True(inv.ContainsItem(it)));
                Assert.Equal(wood + 10, inv.CountItems("$item_wood"));
            }
            finally
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_shield_wood").ToList()) inv.RemoveItem(it);
                int extra = inv.CountItems("$item_wood") - wood;
                if (extra > 0) inv.RemoveItem("$item_wood", extra);
            }
        }
    }
}
