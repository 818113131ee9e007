// VNEI, loaded before the plug-in: its recipe key over the plug-in's tooltips opens the item (in the
// plug-in's browser, or in its own while the override is off); with attach-to-crafting its tab sits in
// the plug-in's crafting panel; its own window and recipe calls open the plug-in's browser, which lists
// its known items and their recipes, keeps its favourites and spawns items where cheats are allowed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LanlaNia;
using LanlaNia.Hud;
using LanlaNia.Mods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using VNEI.Logic;
using VNEI.UI;
using Xunit;
using static TalmeVikUI.Tests.Drive;
using static TalmeVikUI.Tests.Spot;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// The class is in the "game" collection, so xunit runs its tests one at a time with the other
    /// tests in that collection, all sharing one GameFixture. Each test therefore puts back what it
    /// changed in a finally block.
    /// </summary>
    [Collection("game")]
    public class VneiTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        /// <summary>
        /// The inventory is fetched from the player on every read rather than held in a field.
        /// </summary>
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// Every test starts with the fixture's world entered and two frames run, before any of its
        /// own steps.
        /// </summary>
        public VneiTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void ItsRecipeKeyOverATooltipOpensTheItemInTheBrowserOfTheOverride()
        {
            // First throws if no wood is found, so the test relies on the entered player already
            // carrying a wood stack.
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            // VNEI's own base window is kept for two checks: it must get no item while the
            // override is on, and it must show the wood once the override is off.
            BaseUI own = VNEI.Plugin.GetMainUI().GetBaseUI();
            try
            {
                // The inventory is opened first so the player grid has a cell to hover.
                Open(_g);
                Hover(_g, Gui.m_playerGrid, wood.m_gridPos);
                // With the override on, the recipe key over the hovered wood opens the plug-in's
                // browser with Wood selected, and VNEI's own window stays without an item.
                _g.Press(KeyCode.U);
                Assert.True(VneiView.Open);
                Assert.Equal("Wood", Selected().Name);
                Assert.Null(own.currentItem);
                // The browser is closed here so that, after the next press, VneiView.Open being
                // false shows the key went to VNEI and not to a browser that was still open.
                CloseBrowser();

                // Once OverrideVnei is false, the same key must bring up VNEI's own window, active
                // in the hierarchy, with Wood as its current item.
                Plugin.OverrideVnei.Value = false;
                Hover(_g, Gui.m_playerGrid, wood.m_gridPos);
                _g.Press(KeyCode.U);
                Assert.False(VneiView.Open);
                Assert.True(own.gameObject.activeInHierarchy);
                Assert.Equal("Wood", own.currentItem.internalName);
            }
            finally
            {
                ((MainVneiHandler)VNEI.Plugin.GetMainUI()).SetTabActive(false);
                // The finally hides VNEI's tab, turns the override back on and clears VNEI's item,
                // so later tests start from the default state.
                Plugin.OverrideVnei.Value = true;
                own.currentItem = null;
                Close(_g);
            }
        }

        [Fact]
        public void WithAttachToCraftingItsTabSitsInTheCraftingPanel()
        {
            try
            {
                Open(_g);
                // Twenty frames pass before VneiTab searches the crafting panel, so the attached
                // tab has time to appear.
                _g.Tick(20);
                ClickOn(VneiTab());
                _g.Tick(3);
                Assert.True(VneiView.Open);
                CloseBrowser();

                // With attach-to-crafting off, after twenty frames VneiTab must find no active tab
                // with the VNEI label and so return null.
                VNEI.Plugin.attachToCrafting.Value = false;
                _g.Tick(20);
                Assert.Null(VneiTab());
            }
            finally { VNEI.Plugin.attachToCrafting.Value = true; Close(_g); }
        }

        [Fact]
        public void ItsWindowAndRecipeCallsOpenTheBrowserWithItsKnownItemsAndRecipes()
        {
            try
            {
                // N opens VNEI's window, but the plug-in's browser shows instead and VNEI's main
                // UI object stays inactive.
                _g.Press(KeyCode.N);
                _g.Tick(3);
                Assert.True(VneiView.Open);
                Assert.False(VNEI.Plugin.GetMainUI().gameObject.activeSelf);
                // _shown is the browser's private list of the items it currently lists, read
                // through Field by reflection.
                var shown = Field<List<VItem>>("_shown");
                Assert.Contains(shown, v => v.Internal == "AxeStone");
                Assert.DoesNotContain(shown, v => v.Internal == "CryptKey");      // never seen

                // Its items, weapons and pieces filed as the type chips read them: the Items chip hides the wood alone.
                Assert.Equal(new[] { 3, 6, 2 }, new[] { "Wood", "AxeStone", "piece_workbench" }.Select(n => VneiData.All.First(v => v.Internal == n).Type));
                Transform types = Browser().GetComponentsInChildren<Transform>().First(t => t.name == "types");
                // The first click on chip c2 turns it off, leaving the stone axe listed without
                // the wood. The second click below turns it back on so later steps see the full
                // list.
                ClickNamed(types, "c2");
                _g.Tick(2);
                Assert.DoesNotContain(Field<List<VItem>>("_shown"), v => v.Internal == "Wood");
                Assert.Contains(Field<List<VItem>>("_shown"), v => v.Internal == "AxeStone");
                ClickNamed(types, "c2");

                // A recipe call on VNEI's base UI for AxeStone opens the plug-in's browser with
                // the stone axe selected.
                VNEI.Plugin.GetMainUI().GetBaseUI().ShowRecipe(Indexing.GetItem("AxeStone"), true);
                _g.Tick(3);
                Assert.Equal("Stone axe", Selected().Name);
                VRecipe recipe = Assert.Single(Field<List<VRecipe>>("_recipes"));
                // The single recipe has one input set, whose parts are joined as "name amount":
                // five wood and four stone.
                Assert.Equal(new[] { "Wood 5", "Stone 4" }, recipe.In.Single().Parts.Select(p => p.Item.Name + " " + p.Amount));
            }
            finally { CloseBrowser(); }
        }

        [Fact]
        public void TheBrowserKeepsItsFavouritesAndSpawnsWhereCheatsAreAllowed()
        {
            // The counts are taken before anything spawns. The asserts compare against them, and
            // the finally removes exactly the surplus.
            int axes = Inv.CountItems("$item_axe_stone"), wood = Inv.CountItems("$item_wood");
            try
            {
                VNEI.Plugin.GetMainUI().GetBaseUI().ShowRecipe(Indexing.GetItem("AxeStone"), true);
                _g.Tick(3);
                // The fav button sets isFavorite on the item and writes its name to
                // VNEI.favourites.txt in the BepInEx config folder.
                ClickNamed(Browser(), "fav");
                Assert.True(Indexing.GetItem("AxeStone").isFavorite);
                Assert.Contains("AxeStone", File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "VNEI.favourites.txt")));

                RightClickCell("AxeStone");
                Assert.Equal(axes, Inv.CountItems("$item_axe_stone"));         // no cheats yet
                // devcommands turns cheats on, and after that the right click adds one stone axe.
                Console.instance.RunLine("devcommands");
                RightClickCell("AxeStone");
                Assert.Equal(axes + 1, Inv.CountItems("$item_axe_stone"));
                // While shift is held, a right click on Wood adds 50, which the comment below
                // calls a whole stack.
                Input.Press(KeyCode.LeftShift);
                RightClickCell("Wood");
                Assert.Equal(wood + 50, Inv.CountItems("$item_wood"));          // with shift, a whole stack
            }
            finally
            {
                Input.Release(KeyCode.LeftShift);
                // devcommands is run again only while Terminal.m_cheat is set, which switches
                // cheats back off without switching them on in a run that failed earlier.
                if (Terminal.m_cheat) Console.instance.RunLine("devcommands");
                Indexing.GetItem("AxeStone").isFavorite = false;
                CloseBrowser();
                while (Inv.CountItems("$item_axe_stone") > axes) Inv.RemoveItem("$item_axe_stone", 1);
                // The wood surplus, 50 after the shift spawn, is removed in one call.
                Inv.RemoveItem("$item_wood", Inv.CountItems("$item_wood") - wood);
            }
        }

        /// <summary>
        /// VneiView keeps its live instance in a private static field _i. Every helper below reads
        /// through this instance.
        /// </summary>
        static object View => Traverse.Create(typeof(VneiView)).Field("_i").GetValue();

        /// <summary>
        /// Reads a private field of the live browser by name and type.
        /// </summary>
        static T Field<T>(string name) => Traverse.Create(View).Field<T>(name).Value;

        /// <summary>
        /// _sel holds the item the browser currently has selected.
        /// </summary>
        static VItem Selected() => Field<VItem>("_sel");

        static Transform Browser() => ((Component)View).transform;

        /// <summary>
        /// Escape is pressed only while the browser is open, so calling this from a finally after
        /// it has closed sends no stray Escape to the game. The ten frames let the close finish.
        /// </summary>
        void CloseBrowser()
        {
            if (VneiView.Open) _g.Press(KeyCode.Escape);
            _g.Tick(10);
        }

        // The crafting panel's tab that mirrors its tab.
        static Transform VneiTab() => All(Traverse.Create(LanlaNia.Patches.InventoryGuiPatches.Craft).Field<RectTransform>("_panel").Value).FirstOrDefault(t => t.name.StartsWith("tab") && t.gameObject.activeInHierarchy
            && t.Find("t") && t.Find("t").GetComponent<TMP_Text>().text == LanlaNia.Core.Loc.TabVnei);

        // A right click on the browser's cell of that item.
        void RightClickCell(string prefab)
        {
            // _cells is read as a plain IList, so the cells can be walked without naming their
            // type.
            var cells = (System.Collections.IList)Traverse.Create(View).Field("_cells").GetValue();
            // A cell is matched by the internal name of its Item, and the ?. skips cells that hold
            // no item.
            object cell = cells.Cast<object>().First(c => Traverse.Create(c).Field<VItem>("Item").Value?.Internal == prefab);
            RectTransform root = Traverse.Create(cell).Field("Slot").Field<RectTransform>("Root").Value;
            // The slot root's handler gets a right-button click event directly, as a real right
            // click on the cell would deliver.
            root.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
            // Two frames let the spawn reach the inventory before the count is read.
            _g.Tick(2);
        }
    }
}
