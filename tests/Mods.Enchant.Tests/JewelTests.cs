// Jewelcrafting, loaded before the plug-in: its neck and finger slots on the doll, the socket colour
// on cells, its Socket tab inside the plug-in's crafting panel, its sockets window in the plug-in's
// chest view with one gem of a dragged stack put in and closed with it, and its gem fusing offered
// only for gems of one tier.
using System.Linq;
using HarmonyLib;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Patches;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TalmeVikUI.Tests.Drive;
using static TalmeVikUI.Tests.Spot;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class JewelTests
    {
        /// <summary>
        /// This custom data key holds the socketed gem names, comma separated, as the fusing test
        /// writes them.
        /// </summary>
        const string SocketKey = "Jewelcrafting.Sockets";
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public JewelTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void ANecklaceAndARingAreWornInTheirOwnSlotsWhileItsSettingsAreOn()
        {
            // The neck and finger slots must both be shown before anything is equipped.
            Assert.True(Slots.Shown(Slots.Neck) && Slots.Shown(Slots.Finger));
            var necklace = Inv.AddItem("JC_Necklace_Red", 1, 1, 0, 0L, "");
            var ring = Inv.AddItem("JC_Ring_Blue", 1, 1, 0, 0L, "");
            try
            {
                _p.UseItem(null, necklace, true);
                // Seventy frames pass after each use before the item is checked.
                _g.Tick(70);
                _p.UseItem(null, ring, true);
                _g.Tick(70);
                Assert.True(_p.IsItemEquiped(necklace) && _p.IsItemEquiped(ring));   // each in a slot of its own
                // Each item must sit on the cell that Slots.SlotCell gives for its slot.
                Assert.Equal(Slots.SlotCell(Inv, Slots.Neck), necklace.m_gridPos);
                Assert.Equal(Slots.SlotCell(Inv, Slots.Finger), ring.m_gridPos);

                // Both items are taken off before the ring setting is switched off.
                _p.UnequipItem(necklace);
                _p.UnequipItem(ring);
                // Turning the ring setting off hides the finger slot but leaves the neck slot
                // shown.
                Jewelcrafting.Jewelcrafting.ringSlot.Value = Jewelcrafting.Jewelcrafting.Toggle.Off;
                _g.Tick(2);
                Assert.False(Slots.Shown(Slots.Finger));
                Assert.True(Slots.Shown(Slots.Neck));
            }
            finally
            {
                // The setting is turned back on in finally, and only items still worn are
                // unequipped.
                Jewelcrafting.Jewelcrafting.ringSlot.Value = Jewelcrafting.Jewelcrafting.Toggle.On;
                if (necklace.m_equipped) _p.UnequipItem(necklace);
                if (ring.m_equipped) _p.UnequipItem(ring);
                Inv.RemoveItem(necklace);
                Inv.RemoveItem(ring);
                _g.Tick(2);
            }
        }

        [Fact]
        public void ASocketedGemColoursTheCell()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 2);
            // One red gem is written straight into the shield's socket data.
            shield.m_customData[SocketKey] = "$jc_gem_red";
            try
            {
                Open(_g);
                // Forty frames pass so the cell is drawn before its frame is read.
                _g.Tick(40);
                // The "rar" image is searched for with inactive children included, so it is found
                // whether or not it is shown.
                Image rar = Cell(Gui.m_playerGrid, shield.m_gridPos).GetComponentsInChildren<Image>(true).First(i => i.name == "rar");
                Assert.True(rar.enabled);
                // The red gem tints the frame with red 0.9 and green 0.2, each compared to three
                // decimal places.
                Assert.Equal(0.9f, rar.color.r, 3);
                Assert.Equal(0.2f, rar.color.g, 3);
            }
            finally { Close(_g); Inv.RemoveItem(shield); }
        }

        [Fact]
        public void ItsSocketTabListsTheGearInTheCraftingPanelAndLeavingRestoresIt()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 2);
            // The returned bench is destroyed in finally.
            GameObject bench = AtBench(_g, _p);
            try
            {
                // The tab's transform is taken before switching, so its button can be checked in
                // both tabs.
                Transform tab = Tab();
                ClickNamed(Gui.transform, "tab4");
                _g.Tick(3);
                Assert.Equal("Socket", Text(All(Gui.transform).First(t => t.name == "tab4")));     // its word
                // While the Socket tab is shown, its own button cannot be clicked; the rows list
                // the shield but not the hammer.
                Assert.False(tab.GetComponent<Button>().interactable);
                var rows = RowNames();
                Assert.Contains(rows, r => r.Contains("Wood shield"));
                Assert.DoesNotContain(rows, r => r.Contains("Hammer"));

                // Going back to tab0 makes the button clickable again, returns the panel to the
                // craft tab and brings the hammer back into the rows.
                ClickNamed(Gui.transform, "tab0");
                _g.Tick(3);
                Assert.True(tab.GetComponent<Button>().interactable);
                Assert.True(Gui.InCraftTab());
                Assert.Contains(RowNames(), r => r.Contains("Hammer"));
            }
            finally { Close(_g); ZNetScene.instance.Destroy(bench); Inv.RemoveItem(shield); }
        }

        [Fact]
        public void ItsSocketsOpenInTheChestViewAndOneGemOfADraggedStackIsPutInByItsCloseButton()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 2);
            // Both gems are added as a single stack of 2.
            var gem = Inv.AddItem("JC_Blue_Gem_1", 2, 1, 0, 0L, "");
            GameObject bench = AtBench(_g, _p);
            try
            {
                Transform sockets = OpenSockets(shield);
                // This gives the socket inventory and the item it belongs to; after the window is
                // closed the call returns null.
                Inventory inv = Gems.Sockets(out ItemDrop.ItemData on);
                Assert.Same(shield, on);
                Assert.True(sockets.gameObject.activeInHierarchy);
                // A click on the gem stack and then on the first socket cell drops the gem into
                // the socket.
                Click(Gui.m_playerGrid, gem.m_gridPos);
                _g.Tick(2);
                Click(Gui.ContainerGrid, new Vector2i(0, 0));
                _g.Tick(2);
                Assert.Equal("$jc_gem_blue", inv.GetItemAt(0, 0)?.m_shared.m_name);     // one gem of the stack into the socket...
                Assert.Equal(1, inv.GetItemAt(0, 0).m_stack);
                Assert.Equal(1, Inv.CountItems("$jc_gem_blue"));                         // ...the other stays in the bags

                // Closing the window writes the socketed gem into the shield's SocketKey data.
                ClickNamed(Gui.transform, "gemclose");
                _g.Tick(3);
                Assert.Null(Gems.Sockets(out _));
                Assert.Equal("$jc_gem_blue", shield.m_customData[SocketKey]);
            }
            finally { Close(_g); ZNetScene.instance.Destroy(bench); Inv.RemoveItem(shield); Inv.RemoveItem("$jc_gem_blue", Inv.CountItems("$jc_gem_blue")); }
        }

        [Fact]
        public void FusingIsOfferedOnlyForTwoDifferentGemsOfOneTier()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 2);
            // A red gem and a perfect red gem are of different tiers, so Why must give a reason
            // and fusing stays off.
            shield.m_customData[SocketKey] = "$jc_gem_red,$jc_gem_red_perfect";
            GameObject bench = AtBench(_g, _p);
            try
            {
                OpenSockets(shield);
                _g.Tick(20);
                Assert.NotNull(Why());
                ClickNamed(Gui.transform, "gemclose");
                _g.Tick(3);

                // A red gem and a blue gem are two different gems of one tier, so Why must be
                // null.
                shield.m_customData[SocketKey] = "$jc_gem_red,$jc_gem_blue";
                OpenSockets(shield);
                _g.Tick(20);
                Assert.Null(Why());
                // Its words on the window's title and its button.
                Assert.Contains("Sockets of Wood shield", Text(Gui.transform));
                Assert.Equal("Fuse", Text(All(Gui.transform).First(t => t.name == "alien")));
                // After fusing and closing, the data holds the fused gem followed by an empty
                // second entry.
                ClickNamed(Gui.transform, "alien");
                ClickNamed(Gui.transform, "gemclose");
                _g.Tick(3);
                Assert.Equal("$jc_gem_red_perfect,", shield.m_customData[SocketKey]);
            }
            finally { Close(_g); ZNetScene.instance.Destroy(bench); Inv.RemoveItem(shield); }
        }

        // Its tab, as the plug-in reads it.
        static Transform Tab() => Gems.Tab.transform;

        // Why the plug-in's mirror of its fuse button is off; null while it is on.
        static string Why() => Traverse.Create(InventoryGuiPatches.Chest).Field<string>("_alienWhy").Value;

        // In the Socket tab, the piece's row picked and the detail's socket button pressed.
        Transform OpenSockets(ItemDrop.ItemData item)
        {
            ClickNamed(Gui.transform, "tab4");
            _g.Tick(3);
            // The row is matched on the item's localised name from Loc.Item; First throws if the
            // item is not listed.
            var row = Rows().First(r => r.Find("n").GetComponent<TMPro.TMP_Text>().text.Contains(LanlaNia.Core.Loc.Item(item.m_shared.m_name)));
            ClickOn(row);
            _g.Tick(3);
            ClickNamed(Gui.transform, "sockbtn");
            _g.Tick(3);
            // The window's close button is returned; the caller checks that it is active.
            return All(Gui.transform).First(t => t.name == "gemclose");
        }
    }
}
