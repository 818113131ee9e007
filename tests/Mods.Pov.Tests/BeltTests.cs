// Path of Valheiman's second belt, seated in the plug-in's second belt cell and moved into the belt
// slot when the first comes off; its thrown-slot lock, which keeps an item out of the trash.
using System.Linq;
using Slots = LanlaNia.Inv.Slots;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovBeltTests
    {
        readonly GameFixture _game;
        public PovBeltTests(GameFixture game) { _game = game; }

        // A new item of a kind, carried in the pack.
        internal static ItemDrop.ItemData Carried(Inventory inv, string name, ItemDrop.ItemData.ItemType type)
        {
            Sprite icon = inv.GetAllItems()[0].GetIcon();
            var item = new ItemDrop.ItemData { m_stack = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = 1, m_icons = new[] { icon } } };
            Assert.True(inv.AddItem(item));
            return item;
        }

        [Fact]
        public void ItsSecondBeltIsSeatedAndPromotedAndItsThrownLockKeepsItemsFromTheTrash()
        {
            Player me = _game.EnterWorld();
            Inventory inv = me.GetInventory();
            StatSet stats = Progress.Current.Stats;
            ItemDrop.ItemData first = Carried(inv, "$pt_test_belt_a", ItemDrop.ItemData.ItemType.Utility), second = Carried(inv, "$pt_test_belt_b", ItemDrop.ItemData.ItemType.Utility);
            ItemDrop.ItemData axe = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone");
            try
            {
                stats.Set(Stat.SecondBelt, 1f);
                me.EquipItem(first);
                me.EquipItem(second);
                _game.Tick(3);
                Assert.Same(second, Equipment.Second);
                Assert.True(first.m_equipped && second.m_equipped);
                Assert.Equal(Slots.SlotCell(inv, Slots.Belt), first.m_gridPos);
                Assert.Equal(Slots.SlotCell(inv, Slots.Belt2), second.m_gridPos);

                // The first belt off: the second moves into the belt slot.
                me.UnequipItem(first);
                _game.Tick(3);
                Assert.Null(Equipment.second);
                Assert.True(me.IsItemEquiped(second));
                Assert.Equal(Slots.SlotCell(inv, Slots.Belt), second.m_gridPos);

                // An item locked in its thrown slots is not trashed: the trash key over its cell asks
                // nothing, while over the same item unlocked it asks.
                axe.m_customData[ThrownSlots.LockKey] = "1";
                if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(3);
                InventoryElement cell = PovRarityTests.CellOf(axe);
                Transform trash = InventoryGui.instance.transform.Find("LanlaNia_Dialogs/trash");
                var hover = cell.GetComponentInChildren<UIInputHandler>();
                hover.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                _game.Tick(2);
                _game.Press(KeyCode.Delete);
                _game.Tick(3);
                Assert.True(trash == null || !trash.gameObject.activeSelf);
                axe.m_customData.Remove(ThrownSlots.LockKey);
                _game.Press(KeyCode.Delete);
                _game.Tick(3);
                trash = InventoryGui.instance.transform.Find("LanlaNia_Dialogs/trash");
                Assert.True(trash.gameObject.activeSelf);
                _game.Press(KeyCode.Escape);
                _game.Tick(10);
                hover.OnPointerExit(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                Assert.Contains(axe, inv.GetAllItems());
            }
            finally
            {
                axe.m_customData.Remove(ThrownSlots.LockKey);
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                me.UnequipItem(second);
                me.UnequipItem(first);
                inv.RemoveItem(first);
                inv.RemoveItem(second);
                stats.Set(Stat.SecondBelt, 0f);
                _game.Tick(20);
            }
        }
    }
}
