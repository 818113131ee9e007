// AzuExtendedPlayerInventory loaded: the owner setting picks who runs the inventory. The plug-in:
// the mod's inventory patches are stripped (a backpack stays on the shoulder), its API and commands
// kept. The mod: only its window patches are stripped, and the plug-in draws the mod's slots from
// its API, each with the mod that added it. A switch made in game waits for the world to be left,
// and the items move across.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Inv;
using LanlaNia.Mods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    // Another mod that adds a slot through the mod's API.
    [BepInPlugin("test.lantern.mod", "Lantern Mod", "1.0")]
    public class LanternMod : BaseUnityPlugin
    {
        /// <summary>
        /// Registers a slot named "Lantern" through the mod's API when this plug-in wakes; its
        /// callback returns null whatever it is given. The tooltip test later looks for "Lantern
        /// Mod" as the name of the mod that added this slot.
        /// </summary>
        void Awake() => AzuEPI.API.AddSlot("Lantern", p => null);
    }

    [Collection("game")]
    public class AzuTests
    {
        const string Guid = "Azumatt.AzuExtendedPlayerInventory";
        readonly GameFixture _g;

        public AzuTests(GameFixture g)
        {
            _g = g;
            // The fixture is shared by the "game" collection, so the mod is registered and added
            // to the BepInEx manager only once. A second AddComponent would run Awake again and
            // call AddSlot a second time.
            if (!Chainloader.PluginInfos.ContainsKey("test.lantern.mod"))
            {
                Chainloader.Register(typeof(LanternMod));
                GameObject.Find("BepInEx_Manager").AddComponent<LanternMod>();
            }
        }

        // Sets who runs the inventory and enters the world with it (leaving the world first when
        // the setting has to wait for that).
        Player Mode(bool plugin)
        {
            // Epi.Owns is true while the mod runs the inventory, as the assert below shows. Equal
            // to plugin therefore means the wrong owner is running it. For example, plugin true
            // and Owns true means the override is set to true, the world is left, and on re-entry
            // Owns reads false.
            if (Epi.Owns == plugin)
            {
                LanlaNia.Plugin.OverrideEpi.Value = plugin;
                // Leaves only when a player is in a world; at the main menu the setting waits for
                // nothing and takes effect on the next entry.
                if (Player.m_localPlayer) Leave();
            }
            Player p = _g.EnterWorld();
            // Five ticks let the chosen owner settle before the check that it took.
            _g.Tick(5);
            Assert.Equal(!plugin, Epi.Owns);
            return p;
        }

        // Leaves the world through the pause menu's Logout, for the main menu.
        void Leave()
        {
            // Escape opens the pause menu, and the 30 ticks let it appear before its Logout button
            // is looked up under LanlaNia_Menu/pause.
            _g.Press(KeyCode.Escape);
            _g.Tick(30);
            Transform view = global::Menu.instance.transform.Find("LanlaNia_Menu/pause");
            Click(view.Find("col/logout"));
            _g.Tick(20);
            // Confirms the logout in the pause view's ask dialog; the last ticks let the game
            // reach the main menu.
            Click(view.Find("ask/yes"));
            _g.Tick(3);
        }

        /// <summary>
        /// Sends the click straight to the object's click handlers without any raycast, so position
        /// and overlapping UI do not matter.
        /// </summary>
        static void Click(Transform t) => ExecuteEvents.Execute<IPointerClickHandler>(t.gameObject, new PointerEventData(EventSystem.current),
            (h, d) => h.OnPointerClick((PointerEventData)d));

        /// <summary>
        /// Gives the full type names of the prefixes and postfixes on m that belong to the mod's
        /// Harmony id. When m has no patches at all, it gives an empty array.
        /// </summary>
        static string[] Owners(System.Reflection.MethodBase m)
        {
            var info = Harmony.GetPatchInfo(m);
            return info == null ? new string[0] : info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == Guid).Select(p => p.PatchMethod.DeclaringType.FullName).ToArray();
        }

        /// <summary>
        /// EquipItem and Show carry the mod's inventory and window patches; InitTerminal carries
        /// its console commands.
        /// </summary>
        static readonly System.Reflection.MethodBase Equip = AccessTools.Method(typeof(Humanoid), "EquipItem");
        static readonly System.Reflection.MethodBase Show = AccessTools.Method(typeof(InventoryGui), "Show");
        static readonly System.Reflection.MethodBase InitTerminal = AccessTools.Method(typeof(Terminal), "InitTerminal");

        /// <summary>
        /// Tab toggles the inventory, so each helper presses it only when the window is in the
        /// other state; three ticks let it open or close.
        /// </summary>
        void Open() { if (!InventoryGui.IsVisible()) _g.Press(KeyCode.Tab); _g.Tick(3); }
        void Close() { if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab); _g.Tick(3); }

        [Fact]
        public void ThePlugInRunsTheInventoryWithTheModsInventoryPatchesOffAndItsApiAndCommandsOn()
        {
            Player p = Mode(true);
            // There are four bag rows plus the plug-in's five rows; the mod's layout has two
            // instead, as checked below.
            Assert.Equal(4 + 5, p.GetInventory().GetHeight());                  // the plug-in's rows
            Assert.Empty(Owners(Equip));
            Assert.Empty(Owners(Show));
            // The commands patch survives even though the inventory patches are stripped.
            Assert.Contains("AzuEPI.Game.CLI.Commands", Owners(InitTerminal));
            Console.instance.RunLine("azuepi_slots");
            _g.Tick();
            Assert.Contains(AzuEPI.API.GetSlotCount() + " slots: Helmet, Chest", Console.instance.m_output.text);
            Open();
            // The mod's own slot panel is never built while the plug-in draws the inventory.
            Assert.Null(InventoryGui.instance.m_player.Find("AzuEPI_SlotPanel"));
            Close();
        }

        [Fact]
        public void WithThePlugInRunningABackpackStaysOnTheShoulderInThePlugInsBackpackCell()
        {
            Player p = Mode(true);
            Inventory inv = p.GetInventory();
            // SetupEquipment carries none of the mod's patches.
            Assert.Empty(Owners(AccessTools.Method(typeof(Humanoid), "SetupEquipment")));   // its backpack patches are off
            var pack = inv.AddItem("BackpackMeadows", 1, 1, 0, 0L, "");
            try
            {
                p.UseItem(null, pack, true);
                _g.Tick(5);
                Assert.True(p.IsItemEquiped(pack));
                Assert.Equal(Slots.SlotCell(inv, Slots.Backpack), pack.m_gridPos);
            }
            finally { p.UnequipItem(pack); inv.RemoveItem(pack); _g.Tick(3); }
        }

        [Fact]
        public void TheModRunsTheInventoryAndThePlugInDrawsItsSlotsEachWithItsMod()
        {
            Player p = Mode(false);
            Inventory inv = p.GetInventory();
            Assert.Equal(4 + 2, inv.GetHeight());                                // the mod's rows
            Assert.Contains("AzuEPI.Game.Patches.EquipToSlot", Owners(Equip));
            Assert.Empty(Owners(Show));
            // Slots.Azu shows that the plug-in is drawing the mod's slots.
            Assert.True(Slots.Azu);
            var chest = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            p.EquipItem(chest);
            // Putting the equipped chest back in bag cell (7,0) lets the test check that opening
            // the inventory moves it to the mod's chest slot at (1,4).
            chest.m_gridPos = new Vector2i(7, 0);                               // the game left it in the bag
            Open();
            try
            {
                Assert.Equal(new Vector2i(1, 4), chest.m_gridPos);              // the mod's chest slot
                Assert.Equal(new Vector2i(1, 4), AzuModel.CellOfSlot(Slots.Chest));
                Assert.Null(InventoryGui.instance.m_player.Find("AzuEPI_SlotPanel"));
                // The cell at (6,4) is taken as the Lantern slot. Hovering it and waiting ten
                // ticks brings up the plug-in's tooltip, whose texts must name the mod that added
                // it.
                InventoryElement lantern = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == 6 && e.Position.y == 4);
                lantern.GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
                _g.Tick(10);
                Transform tip = GameObject.Find("LanlaNia_Tooltip").transform.Find("tip");
                Assert.Contains(tip.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text), t => t.Contains("Lantern Mod"));
                // Ends the hover so the tooltip does not stay up into the tests that follow.
                lantern.GetComponent<UIInputHandler>().OnPointerExit(new PointerEventData(EventSystem.current));
            }
            finally { Close(); p.UnequipItem(chest); }
        }
        [Fact]
        public void TheModChosenAtTheMainMenuKeepsItsRowsInTheNextWorld()
        {
            Mode(true);
            Leave();
            // Chosen while no world is up, so it applies on the next entry without waiting.
            LanlaNia.Plugin.OverrideEpi.Value = false;                           // chosen at the main menu
            Inventory inv = _g.EnterWorld().GetInventory();
            var wood = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            // Row 5 exists only in the mod's 4+2 rows; the wood must still be in the inventory
            // once the mod's rows are back.
            wood.m_gridPos = new Vector2i(0, 5);                                 // in the mod's quick slots
            _g.Tick(60);                                                         // past the leave's delayed apply
            Assert.True(Epi.Owns);
            Assert.Equal(4 + 2, inv.GetHeight());
            Assert.Contains(wood, inv.GetAllItems());
        }

        [Fact]
        public void ASwitchInGameWaitsForTheWorldToBeLeftThenTheItemsMoveAcrossAndWhatHasNoRoomIsKept()
        {
            Player p = Mode(false);
            Inventory inv = p.GetInventory();
            var chest = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            p.EquipItem(chest);
            Assert.Equal(new Vector2i(1, 4), chest.m_gridPos);
            string[] kept = { "$item_wood", "$item_stone", "$item_axe_stone" };   // in the mod's quick slots
            // Puts the first wood, stone and stone axe into cells (0,5), (1,5) and (2,5), which
            // are in the mod's rows.
            for (int i = 0; i < kept.Length; i++) inv.GetAllItems().First(it => it.m_shared.m_name == kept[i]).m_gridPos = new Vector2i(i, 5);
            // Fills every empty cell of the 8 by 4 bag with wooden shields. After the switch, the
            // three items kept in row 5 then have no free cell in the main rows.
            for (int y = 0; y < 4; y++)                                          // the bag full
                for (int x = 0; x < 8; x++)
                    if (inv.GetItemAt(x, y) == null) Assert.True(inv.AddItem(ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.Clone(), new Vector2i(x, y)));
            int count = inv.NrOfItems();

            LanlaNia.Plugin.OverrideEpi.Value = true;
            _g.Tick(3);
            // While the world is up the switch only waits: the mod still owns the inventory and
            // the rows are unchanged.
            Assert.True(Epi.Pending);                                            // waits while the world is up
            Assert.True(Epi.Owns);
            Assert.Equal(4 + 2, inv.GetHeight());

            Leave();
            p = _g.EnterWorld();
            _g.Tick(5);
            inv = p.GetInventory();
            try
            {
                Assert.False(Epi.Owns);
                Assert.Equal(4 + 5, inv.GetHeight());
                // The item count matches the one taken before the switch, so nothing was dropped
                // in the move.
                Assert.Equal(count, inv.NrOfItems());                            // nothing dropped
                chest = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
                Assert.True(chest.m_equipped);
                Assert.Equal(Slots.SlotCell(inv, Slots.Chest), chest.m_gridPos);
                // Items with no free cell are kept aside and counted, not lost.
                Assert.True(Epi.Stranded > 0);                                   // what has no room stays
                // Waits up to 300 ticks for the notice that tells the player about the kept items.
                for (int i = 0; i < 300 && !LanlaNia.Hud.NoticeModal.Open; i++) _g.Tick();
                var notice = GameObject.Find("LanlaNia_Notice");
                Assert.Equal(LanlaNia.Core.Loc.EpiStrandedTitle, notice.transform.Find("root/box/title").GetComponent<TextMeshProUGUI>().text);
                _g.Press(KeyCode.Escape);
                // Freeing the bag lets the kept items move in; after 150 ticks none are left
                // aside, and each one sits below Slots.MainRows.
                RemoveShields(inv);                                              // room again: the kept ones move in
                _g.Tick(150);
                Assert.Equal(0, Epi.Stranded);
                Assert.All(kept, n => Assert.True(inv.GetAllItems().First(i => i.m_shared.m_name == n).m_gridPos.y < Slots.MainRows(inv)));
            }
            finally { RemoveShields(inv); _g.Tick(3); }
        }

        static void RemoveShields(Inventory inv)
        {
            // Takes a copy of the shields first, so removing them does not change the sequence
            // being walked.
            foreach (var it in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_shield_wood").ToArray()) inv.RemoveItem(it);
        }
    }
}
