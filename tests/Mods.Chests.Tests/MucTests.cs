// MultiUserChest: a chest that another player owns is written through its relay (the owner's side
// writes the chest's items to its ZDO), and sorting or locking it is refused.
using System.Linq;
using LanlaNia;
using LanlaNia.Inv;
using UnityEngine;
using Xunit;
using static TalmeVikUI.Tests.World;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Tests in the shared "game" collection are never run in parallel, because they all drive one
    /// game world through the fixture.
    /// </summary>
    [Collection("game")]
    public class MucTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();

        /// <summary>
        /// Each test gets a new instance: the fixture enters the world with the player and ticks
        /// two frames before any chest is placed.
        /// </summary>
        public MucTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // The chest's items as its ZDO holds them, which is what every other player loads.
        static int Saved(Container c, string name)
        {
            // This 8 by 8 inventory is a scratch one that nothing else sees, so its count reflects
            // only the item string stored in the ZDO.
            var inv = new Inventory("saved", null, 8, 8);
            string data = c.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items);
            // Loading is skipped when the ZDO holds no item string, so the count stays at 0.
            if (data != "") inv.Load(new ZPackage(data));
            return inv.CountItems(name);
        }

        /// <summary>
        /// This hands the ZDO to a session ID one past this client's own, so IsOwner turns false on
        /// this side.
        /// </summary>
        static void GiveAway(Container c) => c.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);

        [Fact]
        public void PutTakeAndQuickStackIntoAChestAnotherPlayerOwnsGoThroughTheRelay()
        {
            var chest = Place(_g, _p);
            var shield = Own(Inv, "ShieldWood", 1, 6, 2);
            Open(_g, _p, chest);
            // Ownership is given away only after the chest is open, so the open itself runs while
            // this client is the owner.
            GiveAway(chest);
            Bind(Plugin.ChestKeys[0], KeyCode.F9);
            Bind(Plugin.ChestKeys[2], KeyCode.F10);
            Bind(Plugin.StackKeys[0], KeyCode.F6);
            var other = Place(_g, _p, -1.5f);
            other.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");
            GiveAway(other);
            // This is the player's wood before the quick stack; the other chest should end with
            // this amount plus the one piece already in it.
            int wood = Inv.CountItems("$item_wood");
            try
            {
                _g.Press(KeyCode.F9);
                Assert.False(Inv.ContainsItem(shield));
                Assert.Equal(1, Saved(chest, "$item_shield_wood"));
                _g.Press(KeyCode.F10);
                Assert.Equal(1, Inv.CountItems("$item_shield_wood"));
                Assert.Equal(0, Saved(chest, "$item_shield_wood"));
                Close(_g);
                _g.Press(KeyCode.F6);
                Assert.Equal(0, Inv.CountItems("$item_wood"));
                // The count is read from the ZDO, not from the local inventory, and the chest is
                // still not owned here afterwards.
                Assert.Equal(1 + wood, Saved(other, "$item_wood"));
                Assert.False(other.IsOwner());
            }
            finally
            {
                Unbind(Plugin.ChestKeys[0]); Unbind(Plugin.ChestKeys[2]); Unbind(Plugin.StackKeys[0]);
                Close(_g);
                Inv.RemoveItem("$item_shield_wood", 1);
                // Quick stack takes all the wood away, so the starting count is put back only when
                // none is left in the bags.
                if (Inv.CountItems("$item_wood") == 0) Inv.AddItem("Wood", wood, 1, 0, 0L, "");
                Remove(_g, chest); Remove(_g, other);
            }
        }

        [Fact]
        public void SortAndLockAreRefusedOnAChestAnotherPlayerOwns()
        {
            var chest = Place(_g, _p);
            var inv = chest.GetInventory();
            var wood = Own(inv, "Wood", 5, 0, 0);
            Own(inv, "Coal", 5, 3, 0);
            Open(_g, _p, chest);
            GiveAway(chest);
            Bind(Plugin.ChestSortKeys[0], KeyCode.F4);
            try
            {
                _g.Press(KeyCode.F4);
                // Coal was placed at (3,0) and wood at (0,0); a sort would move the coal, so
                // finding it still at (3,0) shows the sort was refused.
                Assert.Equal("$item_coal", inv.GetItemAt(3, 0).m_shared.m_name);
                AltClick(InventoryGui.instance.ContainerGrid, new Vector2i(0, 0));
                // The lock key in the chest's ZDO must still be empty after the alt click on cell
                // (0,0).
                Assert.Equal("", chest.GetComponent<ZNetView>().GetZDO().GetString(Slots.LockKey));
            }
            finally { Unbind(Plugin.ChestSortKeys[0]); Close(_g); Remove(_g, chest); }
        }
    }
}
