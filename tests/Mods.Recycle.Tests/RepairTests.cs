// RepairRequiresMaterials loaded: the plug-in's repair button at a workbench shows the cost of the
// item the mod has selected and a right click moves the selection on.
using System.Linq;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class RepairTests
    {
        readonly GameFixture _game;
        public RepairTests(GameFixture game) { _game = game; }

        [Fact]
        public void TheRepairButtonShowsTheSelectedItemsCostAndARightClickCyclesTheTarget()
        {
            using var s = new Spot(_game, 3300);
            Inventory inv = s.Player.GetInventory();
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            s.Tick(2);
            ItemDrop.ItemData chest = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            ItemDrop.ItemData shield = inv.AddItem("ShieldWood", 1, 1, 0, 0L, "");
            float had = chest.m_durability;
            chest.m_durability = 50f;    // half worn: 6 hide x 0.5 x 0.5 rounds up to 2
            shield.m_durability = 40f;   // 10 wood x 0.6 x 0.5 = 3
            try
            {
                s.Press(KeyCode.E);
                s.Tick(30);
                Transform repair = Spot.Find(InventoryGui.instance.transform, "repair");
                Assert.True(repair.gameObject.activeInHierarchy);
                repair.GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
                s.Tick(20);
                string Tip() => Spot.Text(GameObject.Find("LanlaNia_Tooltip").transform);
                void Shows(string tip, ItemDrop.ItemData item, int index, string material, int need)
                {
                    Assert.Contains(Loc.Item(item.m_shared.m_name) + " · " + string.Format(Loc.Of, index, 2), tip);
                    Assert.Contains(Loc.Item(material), tip);
                    Assert.Contains("×" + need, tip);
                    Assert.Contains(string.Format(Loc.HaveN, inv.CountItems(material)), tip);
                }
                string first = Tip();
                bool chestFirst = first.Contains(Loc.Item("$item_chest_leather"));
                Shows(first, chestFirst ? chest : shield, 1, chestFirst ? "$item_deerhide" : "$item_wood", chestFirst ? 2 : 3);

                Spot.Click(repair, PointerEventData.InputButton.Right);
                s.Tick(5);
                Shows(Tip(), chestFirst ? shield : chest, 2, chestFirst ? "$item_wood" : "$item_deerhide", chestFirst ? 3 : 2);
            }
            finally
            {
                chest.m_durability = had;
                inv.RemoveItem(shield);
            }
        }
    }
}
