// Path of Valheiman's craft categories on the game's recipe list: held while the plug-in's crafting
// panel is up, back on the game's panel.
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovCraftTests
    {
        readonly GameFixture _game;
        public PovCraftTests(GameFixture game) { _game = game; }

        static bool Held() =>
            !Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList")).Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(CraftCategories));

        [Fact]
        public void ItsCraftCategoriesAreHeldWhileThePlugInsCraftingPanelIsUp()
        {
            Player me = _game.EnterWorld();
            Vector3 home = me.transform.position, at = new Vector3(3100f, 0f, 0f);
            me.transform.position = at;
            GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at + new Vector3(0, 0, 2), Quaternion.identity);
            _game.Tick(2);
            Transform list = InventoryGui.instance.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "RecipeList");
            Transform[] Categories() => list.Cast<Transform>().Where(t => t.name.StartsWith("PT_Category_")).ToArray();
            try
            {
                _game.Press(KeyCode.E);
                _game.Tick(3);
                Assert.True(InventoryGui.IsVisible());
                Assert.True(Held());
                // The game lists its recipes again and no categories are made.
                Transform[] before = Categories();
                InventoryGui.instance.OnTabCraftPressed();
                _game.Tick(2);
                Assert.Equal(before, Categories());

                // The plug-in's crafting panel off: the game's list gets its categories made anew.
                LanlaNia.Core.Prefs.Craft.On.Value = false;
                _game.Tick(3);
                Assert.False(Held());
                InventoryGui.instance.OnTabCraftPressed();
                _game.Tick(2);
                Assert.NotEmpty(Categories());
                Assert.Empty(Categories().Intersect(before));
            }
            finally
            {
                LanlaNia.Core.Prefs.Craft.On.Value = true;
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                ZNetScene.instance.Destroy(bench);
                me.transform.position = home;
                _game.Tick(20);
            }
        }
    }
}
