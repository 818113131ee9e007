// RunicStorage: the plug-in's quick stack / restock / consolidate buttons run its actions while the
// override is off and their hints show its keys; its shared chest view keeps the chest panel up; its
// protected-item query counts the plug-in's quick and locked cells.
using System.Linq;
using LanlaNia;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static TalmeVikUI.Tests.World;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class RunicStorageTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        /// <summary>
        /// This finds the stack button row by its object name among every child of the inventory
        /// GUI, inactive ones included; First throws if the row is absent.
        /// </summary>
        static Transform Buttons => InventoryGui.instance.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "rsseg");

        public RunicStorageTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // A chest 15 m off: in RunicStorage's range, out of the plug-in's own stack range (10 m).
        Container Far() => Place(_g, _p, 15f);

        [Fact]
        public void TheStackButtonsRunItsQuickStackRestockAndConsolidateWhileTheOverrideIsOff()
        {
            var chest = Far();
            Own(chest.GetInventory(), "CopperOre", 30, 1, 0);
            var ore = Own(Inv, "CopperOre", 5, 7, 2);
            var loose = Own(Inv, "CopperOre", 3, 6, 2);
            var coal = Own(Inv, "Coal", 4, 5, 2);
            // Switching the override off hands the buttons to the mod; every test sets it back to
            // true in finally, so later tests see it on.
            Plugin.OverrideRunicStorage.Value = false;
            Open(_g, _p);
            try
            {
                ClickNamed(Buttons, "b1");
                // b1 pulls the chest's 30 ore into the bags, giving 5 + 30 + 3 = 38 with none left
                // in the chest; the chest is 15 m away, outside the plug-in's own range.
                Assert.Equal(5 + 30 + 3, Inv.CountItems("$item_copperore"));
                Assert.Equal(0, chest.GetInventory().CountItems("$item_copperore"));
                // Both item objects are set back to 5 and 3, so consolidation starts from known
                // numbers and must keep the total at 8.
                ore.m_stack = 5;
                loose.m_stack = 3;
                ClickNamed(Buttons, "b2");
                Assert.Equal(8, Inv.CountItems("$item_copperore"));
                // After consolidating, the two item objects can no longer both be in the bags.
                Assert.False(Inv.ContainsItem(loose) && Inv.ContainsItem(ore));
                // One coal in the chest gives b0 a stack to put the player's 4 coal onto, so the
                // chest ends with 1 + 4 = 5.
                Own(chest.GetInventory(), "Coal", 1, 0, 0);
                ClickNamed(Buttons, "b0");
                Assert.False(Inv.ContainsItem(coal));
                Assert.Equal(5, chest.GetInventory().CountItems("$item_coal"));
            }
            finally
            {
                Plugin.OverrideRunicStorage.Value = true;
                // This removes every ore and coal left in the bags, whatever the buttons did with
                // them.
                Inv.RemoveItem("$item_copperore", Inv.CountItems("$item_copperore"));
                Inv.RemoveItem("$item_coal", Inv.CountItems("$item_coal"));
                Close(_g);
                Remove(_g, chest);
            }
        }

        [Fact]
        public void TheStackButtonHintShowsItsQuickStackKey()
        {
            Plugin.OverrideRunicStorage.Value = false;
            Open(_g, _p);
            // This is the input handler on b0; its pointer enter and exit show and hide the hint.
            var h = Buttons.Find("b0").GetComponent<UIInputHandler>();
            try
            {
                h.OnPointerEnter(new PointerEventData(EventSystem.current));
                // Ten frames pass before the tooltip's texts are read.
                _g.Tick(10);
                Transform tip = GameObject.Find("LanlaNia_Tooltip").transform.Find("tip");
                // Only active texts are searched, and one of them must be exactly "L".
                Assert.Contains(tip.GetComponentsInChildren<TMP_Text>(false), t => t.text == "L");
            }
            finally
            {
                // The pointer exit runs in finally so the hint does not carry over into the next
                // test.
                h.OnPointerExit(new PointerEventData(EventSystem.current));
                Plugin.OverrideRunicStorage.Value = true;
                Close(_g);
            }
        }

        [Fact]
        public void ItsSharedViewKeepsTheChestPanelUpOnAChestNobodyHolds()
        {
            var chest = Place(_g, _p);
            Open(_g, _p, chest);
            try
            {
                // Setting the owner to 0 leaves the chest held by nobody; after three frames the
                // plug-in's chest panel must still be shown.
                chest.GetComponent<ZNetView>().GetZDO().SetOwner(0L);
                _g.Tick(3);
                Assert.True(LanlaNia.Patches.InventoryGuiPatches.Chest.Shown);
            }
            finally { Close(_g); Remove(_g, chest); }
        }

        [Fact]
        public void ItsQuickStackLeavesThePluginsQuickAndLockedCells()
        {
            var chest = Far();
            Own(chest.GetInventory(), "Wood", 1, 0, 0);
            int had = Inv.CountItems("$item_wood");
            // There are three wood stacks: one in the cell of the row Slots.QuickRow gives, one at
            // (7,2) that gets locked, and one loose at (6,2); only the loose one should go.
            var quick = Own(Inv, "Wood", 2, 0, Slots.QuickRow(Inv));
            var locked = Own(Inv, "Wood", 3, 7, 2);
            var loose = Own(Inv, "Wood", 4, 6, 2);
            Plugin.OverrideRunicStorage.Value = false;
            Open(_g, _p);
            // An alt click on the cell locks it in the plug-in, and the same click in finally
            // unlocks it again.
            AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos);
            try
            {
                ClickNamed(Buttons, "b0");
                Assert.False(Inv.ContainsItem(loose));
                Assert.True(Inv.ContainsItem(quick) && Inv.ContainsItem(locked));
            }
            finally
            {
                AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos);
                Plugin.OverrideRunicStorage.Value = true;
                Inv.RemoveItem(quick); Inv.RemoveItem(locked); Inv.RemoveItem(loose);
                // The lack is the starting wood minus what remains once the three stacks are
                // removed. For example, if 6 were held at the start and the quick stack took all
                // of them, the lack is 6 and 6 are added back.
                int lack = had - Inv.CountItems("$item_wood");
                if (lack > 0) Inv.AddItem("Wood", lack, 1, 0, 0L, "");
                Close(_g);
                Remove(_g, chest);
            }
        }
    }
}
