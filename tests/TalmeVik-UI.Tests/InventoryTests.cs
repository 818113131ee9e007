// Inventory and equipment jobs, driven as the player would: the inventory key, clicks on the
// cells, the mod's keys, the game's own methods that the plug-in patches.
using System;
using System.Linq;
using LanlaNia.Inv;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Exercises the inventory mod end to end on one running game: each test enters the world, acts
    /// through key presses, pointer events fired at grid cells, or the player's and inventory's own
    /// methods, then ticks frames and checks cells, equip state, stacks and settings. The fixture
    /// comes from an xUnit collection, so all tests share one game and one player, and every test
    /// restores the settings it changed, removes the items it added and puts moved items back,
    /// often in finally blocks. The helpers at the end find grid cells by position and fire events
    /// on their UIInputHandler, and read private game fields through Harmony's Traverse.
    /// </summary>
    [Collection("game")]
    public class InventoryTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        /// <summary>
        /// Fetched again on each use rather than cached, so a test always sees the player's current
        /// inventory object, even after a Load.
        /// </summary>
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// xUnit builds a fresh instance for every test, so EnterWorld and the two ticks run before
        /// each test, while the fixture itself stays shared.
        /// </summary>
        public InventoryTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        /// <summary>
        /// One click picks the chest up and a second drops it on its equip cell. That moves it at
        /// once but leaves it unequipped until the equip timer has run through the 70 ticks.
        /// Dragging it back to its home cell unequips it after the same delay.
        /// </summary>
        [Fact]
        public void DropOnEquipCellEquipsAfterTheTimerAndDragOutUnequips()
        {
            Open();
            var chest = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            Vector2i home = chest.m_gridPos, eq = new Vector2i(Slots.Chest, Slots.EqRow(Inv));
            Click(Gui.m_playerGrid, home);
            Click(Gui.m_playerGrid, eq);
            Assert.False(chest.m_equipped);            // the equip timer runs first
            _g.Tick(70);
            Assert.True(chest.m_equipped && _p.IsItemEquiped(chest));
            // While worn, the item keeps the equip cell as its grid position.
            Assert.Equal(eq, chest.m_gridPos);
            Click(Gui.m_playerGrid, eq);
            Click(Gui.m_playerGrid, home);
            _g.Tick(70);
            Assert.False(chest.m_equipped);
            Assert.Equal(home, chest.m_gridPos);
            Close();
        }

        /// <summary>
        /// Raising the slots from 32 to 48 grows the main area from 32/8 = 4 to 48/8 = 6 rows of 8.
        /// The height goes from 4+5 to 6+5, and the five reserved rows below, wallet included,
        /// shift down by two. Cutting back to 32 must move items in the removed rows inside rather
        /// than drop them.
        /// </summary>
        [Fact]
        public void MoreSlotsGrowTheMainRowsAndFewerMoveTheCutOffItemsInside()
        {
            var coins = Inv.GetAllItems().First(Slots.IsCoin);
            int pouch = Slots.PouchRow(Inv);
            Assert.Equal(new Vector2i(Slots.WalletX, pouch), coins.m_gridPos);
            var shield = Add("ShieldWood");
            try
            {
                LanlaNia.Core.Prefs.Slots.Value = 48;
                _g.Tick(30);
                Assert.Equal(6 + 5, Inv.GetHeight());
                Assert.Equal(new Vector2i(Slots.WalletX, pouch + 2), coins.m_gridPos);   // the reserved rows moved down
                Assert.True(_p.TryGetUniqueKeyValue("invrows", out string rows) && rows == "4");
                // (7,5) is the last cell of the sixth main row, which exists only at 48 slots, so
                // the shrink has to relocate the shield.
                Put(shield, 7, 5);
                // Counted after the shield is placed, so the shrink is checked for losing nothing.
                int count = Inv.NrOfItems();
                LanlaNia.Core.Prefs.Slots.Value = 32;
                _g.Tick(30);
                Assert.Equal(4 + 5, Inv.GetHeight());
                Assert.Equal(new Vector2i(Slots.WalletX, pouch), coins.m_gridPos);
                Assert.Equal(count, Inv.NrOfItems());                                   // room inside: nothing dropped
                Assert.True(shield.m_gridPos.y < 4);
            }
            finally { LanlaNia.Core.Prefs.Slots.Value = 32; _g.Tick(30); }
            // Removed after the finally, which restores 32 slots whether or not the asserts pass.
            Inv.RemoveItem(shield);
        }

        /// <summary>
        /// Z uses the first quick cell. Alt+1 toggles whatever sits in the first action cell
        /// without also using hotbar slot 1. A rebindable shortcut flips the quick-slot HUD
        /// setting.
        /// </summary>
        [Fact]
        public void QuickActionAndToggleKeysUseTheirCellsAndTheActionKeyHidesTheHotbarDigit()
        {
            var honey = Add("Honey", 5);
            Put(honey, 0, Slots.QuickRow(Inv));
            _g.Press(KeyCode.Z);
            Assert.Equal(4, honey.m_stack);
            var hammer = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_hammer");
            Vector2i home = hammer.m_gridPos;
            // Berries keep hotbar cell (0,0), the item Alt+1 would hit if the digit reached the
            // hotbar.
            Put(hammer, 0, Slots.ActionRow(Inv));
            var berries = Inv.GetItemAt(0, 0);
            int before = berries.m_stack;
            _g.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
            Assert.True(hammer.m_equipped);
            Assert.Equal(before, berries.m_stack);                                    // hotbar 1 was not eaten
            _g.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
            Assert.False(hammer.m_equipped);
            Put(hammer, home.x, home.y);
            Inv.RemoveItem(honey);
            // The honey is removed and the private food list that eating it filled is cleared,
            // since the player is shared with later tests.
            Foods().Clear();
            // The shortcut is bound to F11 only for this test and set back to Empty in finally.
            // Two presses check that it toggles, not that it only turns off.
            LanlaNia.Plugin.ToggleQuickSlots.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F11);
            try
            {
                _g.Press(KeyCode.F11);
                Assert.False(LanlaNia.Plugin.HudQuickSlots.Value);
                _g.Press(KeyCode.F11);
                Assert.True(LanlaNia.Plugin.HudQuickSlots.Value);
            }
            finally { LanlaNia.Plugin.ToggleQuickSlots.Value = BepInEx.Configuration.KeyboardShortcut.Empty; }
        }

        /// <summary>
        /// Make gives each item its own SharedData, so only wisp carries the status effect. wisp2,
        /// though it has the same name, brings none.
        /// </summary>
        [Fact]
        public void CharmsAreWornBesideTheUtilitySlotAndOneOfTheSameNameIsReplaced()
        {
            var belt = Make("$item_belt", ItemDrop.ItemData.ItemType.Utility);
            var wisp = Make("$item_demister", ItemDrop.ItemData.ItemType.Utility);
            var bone = Make("$item_wishbone", ItemDrop.ItemData.ItemType.Utility);
            var wisp2 = Make("$item_demister", ItemDrop.ItemData.ItemType.Utility);
            // The effect is attached only to wisp's SharedData, so its presence on the player
            // tracks whether wisp itself is worn.
            var se = ScriptableObject.CreateInstance<StatusEffect>(); se.name = "SE_Demister"; se.m_name = "$se_demister";
            wisp.m_shared.m_equipStatusEffect = se;
            // Make set the equip duration to zero, so each item is worn at once and the asserts
            // need no ticks.
            foreach (var it in new[] { belt, wisp, bone }) _p.UseItem(null, it, true);
            Assert.True(belt.m_equipped && wisp.m_equipped && bone.m_equipped);
            Assert.True(_p.IsItemEquiped(wisp) && _p.IsItemEquiped(bone));
            Assert.Equal(new Vector2i(Slots.Wisp, Slots.EqRow(Inv)), wisp.m_gridPos);
            Assert.Equal(new Vector2i(Slots.Wisp2X, Slots.ActionRow(Inv)), bone.m_gridPos);
            Assert.Equal(new Vector2i(Slots.Belt, Slots.EqRow(Inv)), belt.m_gridPos);
            Assert.True(Seman().HaveStatusEffect(se.NameHash()));
            _p.UnequipItem(belt);                                    // the game recounts worn effects
            // The demister effect must survive that recount because wisp is still worn.
            Assert.True(Seman().HaveStatusEffect(se.NameHash()));
            Assert.True(belt.m_gridPos.y < Slots.MainRows(Inv));    // taken off, it leaves the worn cell
            // wisp2 has wisp's name, so wearing it replaces wisp and not the wishbone. Because
            // wisp2 has no equip effect, the demister effect leaves with wisp.
            _p.UseItem(null, wisp2, true);
            Assert.True(wisp2.m_equipped && bone.m_equipped);
            Assert.False(wisp.m_equipped);
            Assert.False(Seman().HaveStatusEffect(se.NameHash()));
            foreach (var it in new[] { wisp2, bone }) _p.UnequipItem(it);
            foreach (var it in new[] { belt, wisp, bone, wisp2 }) Inv.RemoveItem(it);
        }

        /// <summary>
        /// Uses the game's own Demister and Wishbone prefabs, worn by right clicks in the bag.
        /// Hovering the empty wisp seat first must show a tooltip naming both charms it takes.
        /// </summary>
        [Fact]
        public void TheGamesWishboneAndWispAreWornTogetherOnTheCharmSeats()
        {
            Open();
            Hover(Gui.m_playerGrid, new Vector2i(Slots.Wisp, Slots.EqRow(Inv)));
            _g.Tick(10);
            // The tooltip is found by its object name and the text child at tip/s, so renaming
            // either breaks this lookup.
            string empty = GameObject.Find("LanlaNia_Tooltip").transform.Find("tip/s").GetComponent<TMPro.TextMeshProUGUI>().text;
            Assert.Contains("Wisplight", empty);
            Assert.Contains("Wishbone", empty);
            var wisp = Add("Demister");
            var bone = Add("Wishbone");
            // A right click on a bag cell wears the item, which then moves to its seat.
            Click(Gui.m_playerGrid, wisp.m_gridPos, right: true);
            Click(Gui.m_playerGrid, bone.m_gridPos, right: true);
            Assert.True(_p.IsItemEquiped(wisp) && _p.IsItemEquiped(bone));
            Assert.Equal(new Vector2i(Slots.Wisp, Slots.EqRow(Inv)), wisp.m_gridPos);
            Assert.Equal(new Vector2i(Slots.Wisp2X, Slots.ActionRow(Inv)), bone.m_gridPos);
            Close();
            foreach (var it in new[] { wisp, bone }) { _p.UnequipItem(it); Inv.RemoveItem(it); }
        }

        /// <summary>
        /// LeftAlt plus a click on a cell toggles a lock on it. The lock is stored in the player's
        /// custom data as "x.y", and placing a new item must pass over that cell.
        /// </summary>
        [Fact]
        public void LockKeyClickTogglesALockThatPlacementSkips()
        {
            Open();
            // The cell must be one a new shield could otherwise take, or the placement check below
            // proves nothing.
            var free = Slots.FindMain(Inv, false);
            // Input.Press holds the key through the click, because the modifier must be down when
            // the pointer event arrives.
            Input.Press(KeyCode.LeftAlt);
            Click(Gui.m_playerGrid, free);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(Slots.Locked(free.x, free.y));
            Assert.Contains(free.x + "." + free.y, _p.m_customData[Slots.LockKey]);
            var shield = Add("ShieldWood");
            Assert.NotEqual(free, shield.m_gridPos);
            // The same Alt-click removes the lock again, leaving the shared player unlocked.
            Input.Press(KeyCode.LeftAlt);
            Click(Gui.m_playerGrid, free);
            Input.Release(KeyCode.LeftAlt);
            Assert.False(Slots.Locked(free.x, free.y));
            Inv.RemoveItem(shield);
            Close();
        }

        /// <summary>
        /// 999 coins go into the existing wallet item past the normal stack cap instead of starting
        /// a second stack, and the count must survive a save and a load.
        /// </summary>
        [Fact]
        public void WalletTakesCoinsPastTheStackCapAndASaveAndLoadKeepsThem()
        {
            var wallet = Slots.WalletItem(Inv);
            int before = wallet.m_stack;
            Assert.NotNull(Inv.AddItem("Coins", 999, 1, 0, 0L, ""));
            Assert.Equal(before + 999, wallet.m_stack);
            Assert.Same(wallet, Slots.WalletItem(Inv));
            Reload();
            Assert.Equal(before + 999, Slots.WalletItem(Inv).m_stack);
            // Sets the wallet back to its starting count so later tests see the same coins.
            Slots.WalletItem(Inv).m_stack = before;
        }

        /// <summary>
        /// CanAddItem must count only the main rows: the spare room in wood's partial stack plus 50
        /// per free main cell, 50 being the stack limit the test assumes. A stack of 30 and 5 free
        /// main cells give 20 + 250 = 270, so 270 fits and 271 does not.
        /// </summary>
        [Fact]
        public void RoomCountsOnlyTheMainRowsAndTheQuickCells()
        {
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            var parked = Own(Inv, "Wood", 10, 1, Slots.ActionRow(Inv));   // 40 spare there does not count
            int room = (50 - wood.m_stack) + Slots.FreeMain(Inv) * 50;
            Assert.True(Inv.CanAddItem(wood, room));
            Assert.False(Inv.CanAddItem(wood, room + 1));
            Inv.RemoveItem(parked);
        }

        /// <summary>
        /// Each coin mode changes only the coins' weight, so the carried total moves by exactly
        /// their share and returns to its start once the mode is back to Vanilla.
        /// </summary>
        [Fact]
        public void CoinWeightSettingLightensCoinsAndTheCarriedWeight()
        {
            var coins = Slots.WalletItem(Inv);
            float heavy = Inv.GetTotalWeight();
            try
            {
                // The game's coins weigh 0.1 each; Light makes them 0.05 and Feather 0.01.
                LanlaNia.Plugin.CoinWeight.Value = LanlaNia.Plugin.CoinMode.Light;
                // For example, 200 coins weigh 20 in vanilla and 10 with Light, so the total drops
                // by 10, which is the stack times 0.05.
                Assert.Equal(coins.m_stack * 0.05f, coins.GetWeight(), 3);
                Assert.Equal(heavy - coins.m_stack * 0.05f, Inv.GetTotalWeight(), 2);
                LanlaNia.Plugin.CoinWeight.Value = LanlaNia.Plugin.CoinMode.Feather;
                // Feather saves 0.1 - 0.01 = 0.09 per coin, so the same 200 coins lower the total
                // by 18.
                Assert.Equal(heavy - coins.m_stack * 0.09f, Inv.GetTotalWeight(), 2);
            }
            finally { LanlaNia.Plugin.CoinWeight.Value = LanlaNia.Plugin.CoinMode.Vanilla; }
            // Checked after the finally restores Vanilla, proving no weight change is left behind.
            Assert.Equal(heavy, Inv.GetTotalWeight(), 3);
        }

        /// <summary>
        /// Turning the inventory setting off must take the grid out of the panel, shrink the
        /// inventory to 4 rows and move the coins into one of them. Turning it on again must
        /// restore 9 rows (4 main plus 5 reserved at 32 slots) and return the coins to the same
        /// wallet cell.
        /// </summary>
        [Fact]
        public void ThePanelTakesTheGridAndTurningItOffFallsBackToTheVanillaRows()
        {
            Open();
            // Read once, and the checks after re-enabling expect the same panel to hold the grid
            // again.
            var view = LanlaNia.Patches.InventoryGuiPatches.View;
            Assert.True(Gui.m_playerGrid.transform.IsChildOf(view.Panel));
            var coins = Slots.WalletItem(Inv);
            Vector2i wallet = coins.m_gridPos;
            try
            {
                LanlaNia.Core.Prefs.Inventory.On.Value = false;
                _g.Tick(3);
                Assert.False(Gui.m_playerGrid.transform.IsChildOf(view.Panel));
                Assert.Equal(4, Inv.GetHeight());
                Assert.True(coins.m_gridPos.y < 4);                // moved into a vanilla cell
            }
            finally { LanlaNia.Core.Prefs.Inventory.On.Value = true; _g.Tick(30); }
            Assert.Equal(9, Inv.GetHeight());
            Assert.Equal(wallet, coins.m_gridPos);                  // and back into its own cell
            Assert.True(Gui.m_playerGrid.transform.IsChildOf(view.Panel));
            Close();
        }

        /// <summary>
        /// Saving must leave the running inventory as it is, list where reserved-row items sat
        /// under the map key, and write only rows below 4 into the package. Loading must put the
        /// items back and remove the map key.
        /// </summary>
        [Fact]
        public void SaveParksReservedRowItemsInVanillaCellsAndLoadPutsThemBack()
        {
            var coins = Slots.WalletItem(Inv);
            Vector2i wallet = coins.m_gridPos;
            var pkg = new ZPackage();
            _p.Save(pkg);
            Assert.Equal(wallet, coins.m_gridPos);                  // the running inventory is untouched
            string map = _p.m_customData[SaveCompat.MapKey];
            // Entries take the form >x,y=name; so the wallet's own cell and the coin name must
            // appear together.
            Assert.Contains(">" + wallet.x + "," + wallet.y + "=$item_coins;", map);
            var saved = ReadSavedInventory(pkg);                    // what the game without the mod reads
            Assert.All(saved.GetAllItems(), i => Assert.True(i.m_gridPos.y < 4));
            // A new package over the saved bytes, so reading starts at the beginning.
            _p.Load(new ZPackage(pkg.GetArray()));
            _g.Tick();
            Assert.Equal(wallet, Slots.WalletItem(Inv).m_gridPos);
            Assert.False(_p.m_customData.ContainsKey(SaveCompat.MapKey));
        }

        /// <summary>
        /// Drives the private crafting step directly: the recipe and upgrade-item fields are set
        /// through Traverse and DoCrafting is invoked with the player. The upgrade must be a new
        /// item object of quality 2, in the worn chest's cell and itself worn.
        /// </summary>
        [Fact]
        public void UpgradingAWornItemAtTheBenchWearsTheUpgradeInTheSameCell()
        {
            var chest = Wear("$item_chest_leather");
            Vector2i cell = chest.m_gridPos;
            // It is a toggle, so it is flipped back in finally to keep the shared player as it
            // was.
            _p.ToggleNoPlacementCost();
            try
            {
                var t = HarmonyLib.Traverse.Create(Gui);
                t.Field("m_craftRecipe").SetValue(ObjectDB.instance.GetRecipe(chest));
                t.Field("m_craftUpgradeItem").SetValue(chest);
                t.Method("DoCrafting", _p).GetValue();
            }
            finally { _p.ToggleNoPlacementCost(); }
            // Looked up by cell because the upgrade yields a different object than chest.
            var made = Inv.GetItemAt(cell.x, cell.y);
            Assert.NotSame(chest, made);
            Assert.Equal(2, made.m_quality);
            Assert.True(made.m_equipped && _p.IsItemEquiped(made));
            Unwear(made);
        }

        /// <summary>
        /// Put only moves the chest into its equip cell without equipping it. After OnSpawned it
        /// must be worn after the same 70-tick wait as a normal equip.
        /// </summary>
        [Fact]
        public void GearLeftInEquipCellsIsWornAgainAfterSpawning()
        {
            var chest = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            Vector2i home = chest.m_gridPos;
            Put(chest, Slots.Chest, Slots.EqRow(Inv));
            _p.OnSpawned();
            _g.Tick(70);
            Assert.True(chest.m_equipped && _p.IsItemEquiped(chest));
            _p.UnequipItem(chest);
            Put(chest, home.x, home.y);
        }

        /// <summary>
        /// Dying through the private CreateTombStone moves everything, the worn charm included,
        /// into a grave, and worn items carry talmevik.eq = "1". Interacting with the grave must
        /// loot all of it back into the same cells, keep the coin count, wear the marked gear again
        /// and clear the marker.
        /// </summary>
        [Fact]
        public void OwnGraveIsLootedIntoTheSameCellsAndWornGearIsWornAgain()
        {
            var chest = Wear("$item_chest_leather");
            var wisp = Make("$item_demister", ItemDrop.ItemData.ItemType.Utility);
            _p.UseItem(null, wisp, true);
            // ToDictionary throws on a repeated name, so this needs every item name here to be
            // unique. It maps each name to the cell expected after looting.
            var cells = Inv.GetAllItems().ToDictionary(i => i.m_shared.m_name, i => i.m_gridPos);
            int coins = Slots.WalletItem(Inv).m_stack;
            HarmonyLib.Traverse.Create(_p).Method("CreateTombStone").GetValue();
            Assert.Equal(0, Inv.NrOfItems());
            Assert.False(wisp.m_equipped);                              // everything comes off, the charm too
            // Single fails if another grave is in the scene, which is why the finally destroys
            // this one.
            var grave = UnityEngine.Object.FindObjectsByType(typeof(TombStone), FindObjectsSortMode.None).Cast<TombStone>().Single().GetComponent<Container>();
            Assert.Equal("1", grave.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather").m_customData["talmevik.eq"]);
            try
            {
                Assert.True(grave.Interact(_p, false, false));
                Assert.Equal(0, grave.GetInventory().NrOfItems());
                foreach (var it in Inv.GetAllItems()) Assert.Equal(cells[it.m_shared.m_name], it.m_gridPos);
                Assert.Equal(coins, Slots.WalletItem(Inv).m_stack);
                // Read again by name, so the checks are on the item that now sits in the
                // inventory.
                chest = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
                Assert.True(chest.m_equipped && _p.IsItemEquiped(chest));
                Assert.False(chest.m_customData.ContainsKey("talmevik.eq"));
                wisp = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_demister");
                Assert.True(wisp.m_equipped && _p.IsItemEquiped(wisp));
            }
            finally { ZNetScene.instance.Destroy(grave.gameObject); _g.Tick(); }
            _p.UnequipItem(wisp); Inv.RemoveItem(wisp);
            Unwear(chest);
        }

        /// <summary>
        /// The Delete key over a hovered cell opens a confirmation, and the item goes only when its
        /// "del" button is clicked. With ConfirmTrash off, dropping a dragged item on the panel's
        /// "trash" button deletes it at once.
        /// </summary>
        [Fact]
        public void TrashKeyOverAHoveredCellAsksThenDeletesAndADragOnTheTrashDeletesAtOnce()
        {
            Open();
            var shield = Add("ShieldWood");
            Hover(Gui.m_playerGrid, shield.m_gridPos);
            _g.Press(KeyCode.Delete);
            _g.Tick(20);
            Assert.True(LanlaNia.Patches.InventoryGuiPatches.Trash.Shown);
            Assert.True(Inv.ContainsItem(shield));
            ClickNamed(Gui.transform, "del");
            _g.Tick(20);
            Assert.False(Inv.ContainsItem(shield));
            var axe = Add("AxeStone");
            LanlaNia.Plugin.ConfirmTrash.Value = false;
            try
            {
                // One click on the cell picks the axe up, and the trash click ends that drag.
                Click(Gui.m_playerGrid, axe.m_gridPos);
                ClickNamed(LanlaNia.Patches.InventoryGuiPatches.View.Panel, "trash");
                Assert.False(Inv.ContainsItem(axe));
            }
            finally { LanlaNia.Plugin.ConfirmTrash.Value = true; }
            Close();
        }

        /// <summary>
        /// With an item on the drag, a pointer-down on the window over the panel's centre must not
        /// drop it to the ground. The same pointer-down with the mouse at (2,2), outside the panel,
        /// must drop it into the world.
        /// </summary>
        [Fact]
        public void ADropOverThePanelIsNoDropToTheGroundButOneOutsideIs()
        {
            Open();
            var shield = Add("ShieldWood");
            var view = LanlaNia.Patches.InventoryGuiPatches.View;
            Click(Gui.m_playerGrid, shield.m_gridPos);
            // TransformPoint turns the panel's local rect centre into the world point the mouse is
            // moved to.
            Input.MoveMouse(view.Panel.TransformPoint(view.Panel.rect.center));
            Gui.GetComponent<UIInputHandler>().OnPointerDown(Left());
            Assert.True(Inv.ContainsItem(shield));
            Input.MoveMouse(new Vector2(2f, 2f));
            Gui.GetComponent<UIInputHandler>().OnPointerDown(Left());
            Assert.False(Inv.ContainsItem(shield));
            Close();
            // The dropped shield stays in the world, so all world drops are destroyed and later
            // Drops checks start clean.
            foreach (var d in Drops()) ZNetScene.instance.Destroy(d.gameObject);
        }

        /// <summary>
        /// Hovering the seat shared by the two worn charms fans out one card for each. A right
        /// click on card 1, the wishbone's, takes off only that charm.
        /// </summary>
        [Fact]
        public void HoveringAPairedCharmCellFansBothAndARightClickTakesOneOff()
        {
            var wisp = Make("$item_demister", ItemDrop.ItemData.ItemType.Utility);
            var bone = Make("$item_wishbone", ItemDrop.ItemData.ItemType.Utility);
            _p.UseItem(null, wisp, true);
            _p.UseItem(null, bone, true);
            Open();
            _g.Tick(2);
            Hover(Gui.m_playerGrid, wisp.m_gridPos);
            _g.Tick();
            Assert.True(BeltFan.Shown);
            BeltFan.CardAt(1).GetComponent<UIInputHandler>().OnPointerClick(Right());
            Assert.False(bone.m_equipped);
            Assert.True(wisp.m_equipped);
            Close();
            _p.UnequipItem(wisp);
            Inv.RemoveItem(wisp); Inv.RemoveItem(bone);
        }

        /// <summary>
        /// A fire pit is spawned one unit ahead of the player. With the use-on-target shortcut
        /// held, a right click on wood feeds it one piece: the stack drops by one and the fuel in
        /// the fire's ZDO rises by 1.
        /// </summary>
        [Fact]
        public void UseOnTargetKeyWithARightClickFeedsTheThingLookedAt()
        {
            var fire = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), _p.transform.position + _p.transform.forward, Quaternion.identity).GetComponent<Fireplace>();
            LanlaNia.Plugin.UseOnTargetKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.RightAlt);
            try
            {
                _g.Tick(3);
                var zdo = fire.GetComponent<ZNetView>().GetZDO();
                float fuel = zdo.GetFloat(ZDOVars.s_fuel);
                var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                int n = wood.m_stack;
                Open();
                // The shortcut is held around the right click, not pressed and released before it.
                Input.Press(KeyCode.RightAlt);
                Click(Gui.m_playerGrid, wood.m_gridPos, right: true);
                Input.Release(KeyCode.RightAlt);
                Assert.Equal(n - 1, wood.m_stack);
                Assert.Equal(fuel + 1f, zdo.GetFloat(ZDOVars.s_fuel), 1);
                Close();
                // Puts the used wood back by restoring the stack count.
                wood.m_stack = n;
            }
            finally
            {
                // Restores the shortcut's default value and destroys the fire, whether or not the
                // asserts pass.
                LanlaNia.Plugin.UseOnTargetKey.Value = (BepInEx.Configuration.KeyboardShortcut)LanlaNia.Plugin.UseOnTargetKey.DefaultValue;
                ZNetScene.instance.Destroy(fire.gameObject); _g.Tick();
            }
        }

        /// <summary>
        /// Cells outside the main rows take only certain items: the quick cell takes food, the
        /// equip cell its own piece. The stone axe is refused by both, so it stays on the drag with
        /// its home cell unchanged. Action cell 1, which takes anything but coins, accepts it and
        /// ends the drag.
        /// </summary>
        [Fact]
        public void ReservedCellsRefuseWhatDoesNotFitAndTheDragStays()
        {
            Open();
            var axe = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone");
            Vector2i home = axe.m_gridPos;
            Click(Gui.m_playerGrid, home);
            Click(Gui.m_playerGrid, new Vector2i(0, Slots.QuickRow(Inv)));            // food only
            Click(Gui.m_playerGrid, new Vector2i(Slots.Chest, Slots.EqRow(Inv)));      // the chest piece's cell
            Assert.Equal(home, axe.m_gridPos);
            Assert.NotNull(Dragged());
            var action = new Vector2i(1, Slots.ActionRow(Inv));
            Click(Gui.m_playerGrid, action);                                          // anything but coins
            Assert.Equal("$item_axe_stone", Inv.GetItemAt(action.x, action.y).m_shared.m_name);
            // The home cell is empty, so the axe was moved, not copied.
            Assert.Null(Inv.GetItemAt(home.x, home.y));
            Assert.Null(Dragged());
            // Picks the axe up and drops it home again for the shared inventory.
            Click(Gui.m_playerGrid, action);
            Click(Gui.m_playerGrid, home);
            Assert.Equal("$item_axe_stone", Inv.GetItemAt(home.x, home.y).m_shared.m_name);
            Close();
        }

        /// <summary>
        /// Wearing a second chest from bag cell (5,2) puts it on the chest seat. The chest worn
        /// before comes off and goes to (5,2), the cell the new one left.
        /// </summary>
        [Fact]
        public void PuttingOnAPieceFromTheBagSendsTheWornOneToItsOldCell()
        {
            var worn = Wear("$item_chest_leather");
            var other = Own(Inv, "ArmorLeatherChest", 1, 5, 2);
            _p.UseItem(null, other, true);
            _g.Tick(70);
            Assert.True(other.m_equipped);
            Assert.Equal(new Vector2i(Slots.Chest, Slots.EqRow(Inv)), other.m_gridPos);
            Assert.False(worn.m_equipped);
            Assert.Equal(new Vector2i(5, 2), worn.m_gridPos);
            _p.UnequipItem(other);
            Inv.RemoveItem(other);
        }

        /// <summary>
        /// With 2 quick slots, quick cell 2 no longer exists, so the honey placed there must move
        /// to cell 0. Turning the wallet off moves the coins into the main rows. Turning it on
        /// again must pull them from wherever they are, here (6,3), back into the wallet cell.
        /// </summary>
        [Fact]
        public void FewerQuickSlotsOrNoWalletMoveTheirItemsOutAndTheWalletTakesCoinsBack()
        {
            var honey = Own(Inv, "Honey", 3, 2, Slots.QuickRow(Inv));
            var coins = Slots.WalletItem(Inv);
            Vector2i wallet = coins.m_gridPos;
            try
            {
                LanlaNia.Plugin.QuickSlotCount.Value = 2;
                _g.Tick(2);
                Assert.Equal(new Vector2i(0, Slots.QuickRow(Inv)), honey.m_gridPos);   // into a quick cell left
                LanlaNia.Plugin.Wallet.Value = false;
                _g.Tick(2);
                Assert.True(coins.m_gridPos.y < Slots.MainRows(Inv));
                coins.m_gridPos = new Vector2i(6, 3);
                LanlaNia.Plugin.Wallet.Value = true;
                _g.Tick(2);
                Assert.Equal(wallet, Slots.WalletItem(Inv).m_gridPos);
            }
            finally
            {
                // Restores 3 quick slots and the wallet, the values the other tests expect.
                LanlaNia.Plugin.QuickSlotCount.Value = 3;
                LanlaNia.Plugin.Wallet.Value = true;
                _g.Tick(2);
                Inv.RemoveItem(honey);
            }
        }

        /// <summary>
        /// At 36 slots the main area needs 5 rows of 8, but 36 = 4*8 + 4, so in the fifth row cells
        /// 0 to 3 are live and cells 4 to 7 are dead, and the height is 5+5. Free room then counts
        /// 36 cells, not 40, less the items in rows 0 to 4.
        /// </summary>
        [Fact]
        public void APartialLastRowHasDeadCellsThatNothingEnters()
        {
            Open();
            try
            {
                LanlaNia.Core.Prefs.Slots.Value = 36;
                _g.Tick(30);
                Assert.Equal(5 + 5, Inv.GetHeight());
                Assert.True(Slots.Dead(Inv, 4, 4) && !Slots.Dead(Inv, 3, 4));
                int free = Slots.FreeMain(Inv);
                Assert.Equal(36 - Inv.GetAllItems().Count(i => i.m_gridPos.y < 5), free);
                var axe = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone");
                Vector2i home = axe.m_gridPos;
                Click(Gui.m_playerGrid, home);
                // (6,4) is a dead cell, so the drop is refused and the axe stays home, still on
                // the drag.
                Click(Gui.m_playerGrid, new Vector2i(6, 4));
                Assert.Equal(home, axe.m_gridPos);
                // Clicking home ends the drag with the axe back in place.
                Click(Gui.m_playerGrid, home);
                // Adding straight into dead cell (5,4) through AddItem must fail too, so both the
                // click path and the direct call refuse it.
                Assert.False(Inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone(), 1, 5, 4));
            }
            finally { LanlaNia.Core.Prefs.Slots.Value = 32; _g.Tick(30); Close(); }
        }

        /// <summary>
        /// Two items marked by ctrl-click form a selection. The Delete key over one of them opens a
        /// single confirmation, and once it is accepted both items are deleted.
        /// </summary>
        [Fact]
        public void AMarkedGroupIsTrashedWithOneConfirm()
        {
            Open();
            var a = Add("ShieldWood");
            var b = Add("AxeStone");
            Mark(_g, a); Mark(_g, b);
            Assert.Equal(2, Selection.Count);
            Hover(Gui.m_playerGrid, a.m_gridPos);
            _g.Press(KeyCode.Delete);
            _g.Tick(20);
            Assert.True(Inv.ContainsItem(a) && Inv.ContainsItem(b));
            ClickNamed(Gui.transform, "del");
            Assert.False(Inv.ContainsItem(a) || Inv.ContainsItem(b));
            Close();
        }

        /// <summary>
        /// Every empty main cell is first filled with a shield, leaving no free cell. Picking up
        /// the marked pair by a and dropping it on the full cell (4,2) must put both back where
        /// they were, never two in one cell.
        /// </summary>
        [Fact]
        public void AGroupDroppedOnAFullInventoryLeavesNoTwoItemsInOneCell()
        {
            var filler = new System.Collections.Generic.List<ItemDrop.ItemData>();
            for (int y = 0; y < Slots.MainRows(Inv); y++)
                for (int x = 0; x < 8; x++)
                    if (Inv.GetItemAt(x, y) == null) filler.Add(Own(Inv, "ShieldWood", 1, x, y));
            // Read after the fill, so both cells hold an item, either an original one or a filler.
            var a = Inv.GetItemAt(0, 0);
            var b = Inv.GetItemAt(1, 1);
            Open();
            try
            {
                Mark(_g, a); Mark(_g, b);
                Click(Gui.m_playerGrid, a.m_gridPos);                // picks the group up by the hotbar item
                Click(Gui.m_playerGrid, new Vector2i(4, 2));         // onto a full row: no room for it
                _g.Tick(30);
                Assert.Equal(new Vector2i(0, 0), a.m_gridPos);
                Assert.Equal(new Vector2i(1, 1), b.m_gridPos);
            }
            finally { a.m_gridPos = new Vector2i(0, 0); foreach (var it in filler) Inv.RemoveItem(it); Close(); }
        }

        /// <summary>
        /// By default, coal goes to row 1 under the hotbar row and a shield goes to row 0. With
        /// TopDown order, coal also goes to row 0.
        /// </summary>
        [Fact]
        public void PickupsGoUnderTheHotbarOrFromTheTopAsSetAndWeaponsToTheTop()
        {
            var coal = Add("Coal");
            Assert.Equal(1, coal.m_gridPos.y);
            var shield = Add("ShieldWood");
            Assert.Equal(0, shield.m_gridPos.y);
            Inv.RemoveItem(coal);
            LanlaNia.Plugin.PickupOrder.Value = LanlaNia.Plugin.PickupMode.TopDown;
            try { coal = Add("Coal"); Assert.Equal(0, coal.m_gridPos.y); }
            finally { LanlaNia.Plugin.PickupOrder.Value = LanlaNia.Plugin.PickupMode.UnderHotbar; }
            Inv.RemoveItem(coal); Inv.RemoveItem(shield);
        }

        /// <summary>
        /// Gear with the talmevik.eq marker is found by the scan and worn. At zero durability it
        /// cannot go on, so it stays off through 360 ticks. Once repaired it is worn within 40
        /// ticks and the marker is removed.
        /// </summary>
        [Fact]
        public void GearMarkedWornAtDeathIsPutOnOnceItCanBe()
        {
            var chest = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            chest.m_durability = 0f;
            chest.m_customData["talmevik.eq"] = "1";
            try
            {
                _g.Tick(6 * 60);                                    // found by the scan, but it cannot go on
                Assert.False(chest.m_equipped);
                chest.m_durability = chest.GetMaxDurability();
                _g.Tick(40);
                Assert.True(chest.m_equipped && _p.IsItemEquiped(chest));
                Assert.False(chest.m_customData.ContainsKey("talmevik.eq"));
            }
            finally { chest.m_durability = chest.GetMaxDurability(); chest.m_customData.Remove("talmevik.eq"); }
            Unwear(chest);
        }

        /// <summary>
        /// The pouch row has key cells at columns 0 and 1, so two of the three crypt keys fill them
        /// and the third goes into the main rows.
        /// </summary>
        [Fact]
        public void DoorKeysTakeTheKeyCellsUntilTheyAreFull()
        {
            var keys = Enumerable.Range(0, 3).Select(_ => Add("CryptKey")).ToList();
            int row = Slots.PouchRow(Inv);
            Assert.Equal(new Vector2i(0, row), keys[0].m_gridPos);
            Assert.Equal(new Vector2i(1, row), keys[1].m_gridPos);
            Assert.True(keys[2].m_gridPos.y < Slots.MainRows(Inv));
            foreach (var k in keys) Inv.RemoveItem(k);
        }

        /// <summary>
        /// At 40 slots there are 5 full main rows. Filling every empty cell in rows 0 to 4 and then
        /// cutting back to 32 (4 rows) leaves no room inside for the fifth row, so its items are
        /// dropped in the world.
        /// </summary>
        [Fact]
        public void FewerSlotsDropWhatNoLongerFitsInFrontOfThePlayer()
        {
            var filler = new System.Collections.Generic.List<ItemDrop.ItemData>();
            ItemDrop.ItemData cut = null;
            try
            {
                LanlaNia.Core.Prefs.Slots.Value = 40;
                _g.Tick(30);
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 8; x++)
                        if (Inv.GetItemAt(x, y) == null) filler.Add(Own(Inv, "ShieldWood", 1, x, y));
                // The last filler added sits at the end of row 4, the row the cut removes.
                cut = filler.Last();
                LanlaNia.Core.Prefs.Slots.Value = 32;
                _g.Tick(30);
                Assert.False(Inv.ContainsItem(cut));
                Assert.Contains(Drops(), d => d.m_itemData.m_shared.m_name == "$item_shield_wood");
            }
            finally
            {
                // Runs whether or not the asserts pass: the fillers come out, the slot count goes
                // back, and world drops are destroyed.
                foreach (var it in filler) Inv.RemoveItem(it);
                LanlaNia.Core.Prefs.Slots.Value = 32; _g.Tick(30);
                foreach (var d in Drops()) ZNetScene.instance.Destroy(d.gameObject);
                _g.Tick();
            }
        }

        // ---- helpers ----
        void Open() { if (!InventoryGui.IsVisible()) _g.Press(KeyCode.Tab); _g.Tick(2); Assert.True(InventoryGui.IsVisible()); }
        /// <summary>
        /// Presses Tab only while the window shows, so a second Close does not reopen it.
        /// </summary>
        void Close() { if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab); _g.Tick(3); }

        /// <summary>
        /// Goes through the inventory's own AddItem, so the cell is picked by the placement rules
        /// under test. Tests read the returned item's m_gridPos to see where that was.
        /// </summary>
        ItemDrop.ItemData Add(string prefab, int n = 1) => Inv.AddItem(prefab, n, 1, 0, 0L, "");

        // Test setup: an item put straight into a cell.
        void Put(ItemDrop.ItemData it, int x, int y) { it.m_gridPos = new Vector2i(x, y); Slots.Changed(Inv); }

        // A made-up item of a kind the stand-in's data set has none of.
        ItemDrop.ItemData Make(string name, ItemDrop.ItemData.ItemType type)
        {
            // A stack size of 1 keeps each made item apart, and an equip duration of 0 lets it be
            // worn without the timer.
            var it = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = 1, m_weight = 1f, m_equipDuration = 0f } };
            // Borrows the Hammer prefab for a drop prefab and icons.
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            it.m_shared.m_icons = it.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            Assert.True(Inv.AddItem(it));
            return it;
        }

        // The player saved and loaded again, as leaving and entering the world does.
        void Reload() { var pkg = new ZPackage(); _p.Save(pkg); _p.Load(new ZPackage(pkg.GetArray())); _g.Tick(); }

        /// <summary>
        /// Private fields read through Traverse: the status effect manager and the list of eaten
        /// foods.
        /// </summary>
        SEMan Seman() => HarmonyLib.Traverse.Create(_p).Field<SEMan>("m_seman").Value;
        System.Collections.IList Foods() => HarmonyLib.Traverse.Create(_p).Field("m_foods").GetValue<System.Collections.IList>();

        // A ctrl-held press and release on the item's cell, as the player marks it.
        internal static void Mark(GameFixture g, ItemDrop.ItemData it)
        {
            // Ctrl and the left button stay held through 20 ticks after the pointer-down and are
            // released only then, so frames run with the ctrl-press held on the cell.
            Input.Press(KeyCode.LeftControl);
            Input.Press(KeyCode.Mouse0);
            Click(Gui.m_playerGrid, it.m_gridPos);
            g.Tick(20);
            Input.Release(KeyCode.Mouse0);
            Input.Release(KeyCode.LeftControl);
            g.Tick(2);
        }

        // Items lying in the world (prefabs aside).
        static System.Collections.Generic.List<ItemDrop> Drops() =>
            UnityEngine.Object.FindObjectsByType(typeof(ItemDrop), FindObjectsSortMode.None).Cast<ItemDrop>().Where(d => d.gameObject.activeInHierarchy).ToList();

        /// <summary>
        /// Returns the dragged item only while the drag object exists. Unity's bool test on a
        /// GameObject is false once it is destroyed, so a stale m_dragItem after a drop reads as
        /// null.
        /// </summary>
        static ItemDrop.ItemData Dragged() =>
            HarmonyLib.Traverse.Create(Gui).Field<GameObject>("m_dragGo").Value ? HarmonyLib.Traverse.Create(Gui).Field<ItemDrop.ItemData>("m_dragItem").Value : null;

        // The named item worn from its own cell, as a right click in the bag does.
        ItemDrop.ItemData Wear(string name)
        {
            var it = Inv.GetAllItems().First(i => i.m_shared.m_name == name);
            _p.UseItem(null, it, true);
            // 70 ticks for the equip timer before the equipped check.
            _g.Tick(70);
            Assert.True(it.m_equipped);
            return it;
        }

        void Unwear(ItemDrop.ItemData it)
        {
            // If the item still sits in a reserved row after unequipping, it is moved to the main
            // cell FindMain returns. Otherwise it stays where it is.
            _p.UnequipItem(it);
            _g.Tick();
            var free = Slots.FindMain(Inv, true);
            if (Slots.IsReserved(Inv, it.m_gridPos.y)) Put(it, free.x, free.y);
        }

        // The inventory part of a saved player, read by a plain 8x4 inventory.
        static Inventory ReadSavedInventory(ZPackage pkg)
        {
            var r = new ZPackage(pkg.GetArray());
            // These reads only step past an int, three floats, a string and a float ahead of the
            // inventory. Their values are not checked.
            r.ReadInt(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadString(); r.ReadSingle();
            // A fixed 8 by 4 grid, so the load shows what fits a vanilla-sized inventory.
            var inv = new Inventory("saved", null, 8, 4);
            inv.Load(r);
            return inv;
        }

        // A stack of its own in that cell, not merged into one of its kind.
        internal static ItemDrop.ItemData Own(Inventory inv, string prefab, int n, int x, int y)
        {
            // Clone gives a fresh ItemData, and the drop prefab is set so the item has one to drop
            // as.
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            // Placed at that exact cell, and the assert stops the test if AddItem refuses it.
            Assert.True(inv.AddItem(it, new Vector2i(x, y)));
            return it;
        }

        internal static PointerEventData Left() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        internal static PointerEventData Right() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right };

        /// <summary>
        /// Sends only a pointer-enter, as if the mouse had entered the cell. The mouse position
        /// itself is not moved.
        /// </summary>
        internal static void Hover(InventoryGrid grid, Vector2i p) => Cell(grid, p).GetComponent<UIInputHandler>().OnPointerEnter(Left());

        // A left click on the first active object of that name under root.
        internal static void ClickNamed(Transform root, string name) =>
            root.GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == name).OnPointerClick(Left());

        /// <summary>
        /// Includes inactive children, so cells hidden by the layout are still found. First throws
        /// if no cell has that position.
        /// </summary>
        internal static GameObject Cell(InventoryGrid grid, Vector2i p) =>
            grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y).gameObject;

        /// <summary>
        /// A single pointer-down, which these tests rely on to pick up or drop an item. right
        /// switches to the right button.
        /// </summary>
        internal static void Click(InventoryGrid grid, Vector2i p, bool right = false) =>
            Cell(grid, p).GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current)
            { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
    }
}
