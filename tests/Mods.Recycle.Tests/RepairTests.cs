// RepairRequiresMaterials loaded: the plug-in's repair button at a workbench says when nothing needs
// repair, shows the cost of the item the mod has selected, each material with its icon, and a right
// click moves the selection on.
using System.Linq;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Every class in the "game" collection runs one test at a time against the same GameFixture,
    /// so each test has to put back whatever it changes to the player, world or settings.
    /// </summary>
    [Collection("game")]
    public class RepairTests
    {
        readonly GameFixture _game;
        public RepairTests(GameFixture game) { _game = game; }

        [Fact]
        public void TheRepairButtonShowsTheSelectedItemsCostAndARightClickCyclesTheTarget()
        {
            // Spot is disposed when the test ends, whatever the outcome.
            using var s = new Spot(_game, 3300);
            Inventory inv = s.Player.GetInventory();
            // The workbench is spawned and ticked twice before E is pressed, so it exists for the
            // interaction.
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            s.Tick(2);
            ItemDrop.ItemData chest = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            ItemDrop.ItemData shield = null;
            // The durability is kept so that finally can restore it. shield stays null until it is
            // added, so finally removes it only if it was actually added.
            float had = chest.m_durability;
            try
            {
                s.Press(KeyCode.E);
                s.Tick(30);
                Transform repair = Spot.Find(InventoryGui.instance.transform, "repair");
                Assert.True(repair.gameObject.activeInHierarchy);
                // Hover is simulated by calling OnPointerEnter directly. The tooltip then gets 20
                // ticks to build before it is read.
                repair.GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
                s.Tick(20);
                Transform tooltip = GameObject.Find("LanlaNia_Tooltip").transform;
                // Tip reads the tooltip text again on each call, so it sees each change the ticks
                // and clicks make.
                string Tip() => Spot.Text(tooltip);
                Assert.Contains(Loc.RepairNoneTip, Tip());       // nothing worn yet

                shield = inv.AddItem("ShieldWood", 1, 1, 0, 0L, "");
                chest.m_durability = 50f;    // half worn: 6 hide x 0.5 x 0.5 rounds up to 2
                shield.m_durability = 40f;   // 10 wood x 0.6 x 0.5 = 3
                s.Tick(20);
                // Checks one page of the tooltip: the header as item name, " · " and Loc.Of
                // formatted with index and 2, then the material name, "×need", the have-line with
                // the inventory's current count, and an Image named "ri" whose sprite is the
                // material's icon from ObjectDB.
                void Shows(string tip, ItemDrop.ItemData item, int index, string material, int need)
                {
                    Assert.Contains(Loc.Item(item.m_shared.m_name) + " · " + string.Format(Loc.Of, index, 2), tip);
                    Assert.Contains(Loc.Item(material), tip);
                    Assert.Contains("×" + need, tip);
                    Assert.Contains(string.Format(Loc.HaveN, inv.CountItems(material)), tip);
                    Sprite icon = ObjectDB.instance.m_items.Select(o => o.GetComponent<ItemDrop>()).First(d => d && d.m_itemData.m_shared.m_name == material).m_itemData.GetIcon();
                    Assert.Contains(tooltip.GetComponentsInChildren<UnityEngine.UI.Image>(false), i => i.name == "ri" && i.sprite == icon);
                }
                // The test does not fix which damaged item comes first, so it reads the first
                // tooltip to decide. If the chest leads, page 1 is deer hide ×2 and page 2 is wood
                // ×3; otherwise it is the reverse.
                string first = Tip();
                bool chestFirst = first.Contains(Loc.Item("$item_chest_leather"));
                Shows(first, chestFirst ? chest : shield, 1, chestFirst ? "$item_deerhide" : "$item_wood", chestFirst ? 2 : 3);

                Spot.Click(repair, PointerEventData.InputButton.Right);
                s.Tick(5);
                Shows(Tip(), chestFirst ? shield : chest, 2, chestFirst ? "$item_wood" : "$item_deerhide", chestFirst ? 3 : 2);
            }
            finally
            {
                // Runs even when an assert fails, so the shared player's chest is not left half
                // worn and no extra shield stays behind.
                chest.m_durability = had;
                if (shield != null) inv.RemoveItem(shield);
            }
        }
    }
}
