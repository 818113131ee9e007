// Building: the plug-in's build menu (search, pick, favourites and their categories), building with
// chest materials, the piece-list rescue, the build piece info panel, the centre meters and the hover
// card with its producer timers and container preview.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Exercises building with the hammer through the UI's own build menu. Builder moves the
    /// player's wood into a chest a set distance away and equips the hammer. Pick opens the menu,
    /// searches and clicks the only match, and Selected reads the piece the player now holds. Each
    /// test works at its own Spot and unequips the hammer in finally. Later tests read the build
    /// panel's requirement chips, the centre health and stagger meters, and the hover card text for
    /// a smelter, a chest and a cooking station.
    /// </summary>
    [Collection("game")]
    public class BuildTests
    {
        readonly GameFixture _game;
        public BuildTests(GameFixture game) { _game = game; }

        // The hammer in hand; the player's wood lies in a chest `chestAt` metres behind.
        static (ItemDrop.ItemData hammer, Container chest) Builder(Spot s, float chestAt)
        {
            // The chest stands chestAt metres behind the spot's point, so its distance alone
            // decides whether it is in reach.
            var chest = s.Spawn<Container>("piece_chest_wood", 0, -chestAt);
            s.Tick(2);
            Inventory inv = s.Player.GetInventory();
            // The list is copied first, because moving items changes the inventory being
            // enumerated.
            foreach (var wood in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList())
                chest.GetInventory().MoveItemToThis(inv, wood);
            ItemDrop.ItemData hammer = inv.GetItem("$item_hammer");
            s.Player.EquipItem(hammer);
            s.Tick(2);
            return (hammer, chest);
        }

        static Transform Menu => Spot.Find(Hud.instance.transform, "LanlaNia_BuildMenu");
        /// <summary>
        /// Menu cells are the active children of "content" whose names start with "p" and which
        /// take input. Anything else under the menu is not a piece.
        /// </summary>
        static List<Transform> Cells() => Spot.All(Menu).Where(t => t.parent && t.parent.name == "content" && t.name.StartsWith("p")
            && t.GetComponent<UIInputHandler>() && t.gameObject.activeInHierarchy).ToList();
        // Opens the build menu, searches (Ctrl+F, typing) and clicks the one piece found.
        static void Pick(Spot s, string term)
        {
            // Right mouse opens the menu, and Ctrl+F moves focus to its search box before the term
            // is typed.
            s.Press(KeyCode.Mouse1);
            s.Press(KeyCode.F, KeyCode.LeftControl);
            Input.Type(term);
            s.Tick(3);
            // The term must match exactly one piece, otherwise the click below could pick the
            // wrong one.
            Assert.Single(Cells());
            Spot.Click(Cells()[0]);
            s.Tick(2);
        }

        static Piece Selected(Player p) { p.GetBuildSelection(out Piece piece, out _, out _, out _, out _); return piece; }

        [Fact]
        public void BuildMenuSearchPicksAPieceThatIsBuiltWithWoodFromAChestInBuildRange()
        {
            using var s = new Spot(_game, 2000);
            var (hammer, chest) = Builder(s, 25);
            try
            {
                s.Press(KeyCode.Mouse1);
                Assert.True(Menu.gameObject.activeSelf);
                Assert.Equal(0, Spot.Find(Hud.instance.transform, "PieceSelection/pieces").childCount);   // the game's list is left unbuilt
                // One cell for every available piece, counted over all categories.
                Assert.Equal(hammer.m_shared.m_buildPieces.m_availablePieces.Sum(c => c.Count), Cells().Count);
                // The menu is closed here, because Pick opens it again itself.
                s.Press(KeyCode.Mouse1);

                Pick(s, "workbench");
                Assert.Equal("piece_workbench", Selected(s.Player).name);
                Assert.False(Hud.IsPieceSelectionVisible());

                // Building reaches 30 m, crafting only 15: the chest 25 m off pays.
                int pieces = UnityEngine.Object.FindObjectsByType(typeof(CraftingStation), FindObjectsSortMode.None).Length;
                s.Press(KeyCode.Mouse0);
                Assert.Equal(pieces + 1, UnityEngine.Object.FindObjectsByType(typeof(CraftingStation), FindObjectsSortMode.None).Length);
                // The chest held 30 wood and the bench took 10, which leaves 20.
                Assert.Equal(20, chest.GetInventory().CountItems("$item_wood"));
                // Stations within 5 m are destroyed, so the spot starts empty in later runs.
                foreach (CraftingStation st in UnityEngine.Object.FindObjectsByType(typeof(CraftingStation), FindObjectsSortMode.None))
                    if (Vector3.Distance(st.transform.position, s.At) < 5f) ZNetScene.instance.Destroy(st.gameObject);

                // At 31 m the chest lies past the 30 m build reach, so the held piece can no
                // longer be paid for.
                chest.transform.position = s.At + new Vector3(0, 0, -31);
                s.Tick();
                Assert.False(s.Player.HaveRequirements(Selected(s.Player), Player.RequirementMode.CanBuild));
            }
            finally { s.Player.UnequipItem(hammer); }
        }

        [Fact]
        public void FavouritesAndTheirCategoriesAreMadeInTheMenu()
        {
            using var s = new Spot(_game, 2100);
            var (hammer, chest) = Builder(s, 5);
            BuildUi bui = Hud.instance.m_buildUi;
            s.Press(KeyCode.Mouse1);
            // The favourites list is read through Harmony's Traverse from a field the build UI
            // does not expose.
            var fav = Traverse.Create(bui).Field<FavoritePieceList>("m_favoritePieceList").Value;
            try
            {
                Spot.Click(Spot.Find(Menu, "tabs/b3"));
                s.Tick(3);
                // The add control is an active cell named c and a number, with a label starting "+
                // ".
                Transform add = Spot.All(Menu).First(t => t.gameObject.activeInHierarchy && System.Text.RegularExpressions.Regex.IsMatch(t.name, @"^c\d+$")
                    && t.GetComponentsInChildren<TMP_Text>().Any(x => x.text.StartsWith("+ ")));
                Spot.Click(add);
                s.Tick(2);
                Input.Type("Base");
                s.Tick(2);
                // Confirming the name dialog makes the "Base" category, which is category 0.
                Spot.Click(Spot.Find(Menu, "tagdlg/box/ok"));
                Assert.Equal(1, fav.TagCount);
                Assert.Equal("Base", fav.GetTagDisplayName(0));

                // A middle click stars a piece; with a category there, its switch puts the piece in it.
                Spot.Click(Spot.Find(Menu, "tabs/b0"));
                s.Tick(3);
                // Button 2 is the middle mouse button, and it stars the first cell.
                Spot.Click(Cells()[0], (PointerEventData.InputButton)2);
                s.Tick(3);
                // Single checks that exactly one available piece became a favourite.
                Piece piece = hammer.m_shared.m_buildPieces.m_availablePieces.SelectMany(c => c).Single(p => bui.IsFavoritePiece(p));
                Spot.Click(Spot.Find(Menu, "tagdlg/box/r0/sw"));
                // Escape closes the popover first and leaves the menu open.
                s.Press(KeyCode.Escape);
                Assert.False(Spot.Find(Menu, "tagdlg").gameObject.activeSelf);
                Assert.True(Hud.IsPieceSelectionVisible());
                var inTag = new List<Piece>();
                // The category holds exactly the starred piece, which shows that the switch on row
                // 0 worked.
                fav.GetAvailablePiecesWithTag(0, hammer.m_shared.m_buildPieces, inTag);
                Assert.Equal(new[] { piece }, inTag);
                fav.RemoveFavorite(piece.name);
            }
            finally
            {
                while (fav.TagCount > 0) fav.RemoveTag(0);
                s.Player.UnequipItem(hammer);
            }
        }

        [Fact]
        public void PieceListIsRebuiltWithTheGamesCodeWhenAnotherModsPatchCannotRun()
        {
            using var s = new Spot(_game, 2200);
            // A second Harmony instance stands in for another mod, and its prefix on
            // UpdateAvailable always throws.
            var other = new Harmony("tests.other.mod");
            other.Patch(AccessTools.Method(typeof(PieceTable), "UpdateAvailable"), new HarmonyMethod(typeof(BuildTests), nameof(Broken)));
            ItemDrop.ItemData hammer = s.Player.GetInventory().GetItem("$item_hammer");
            // The log mark limits the check to lines written during this test.
            int mark = _game.LogMark;
            try
            {
                s.Player.EquipItem(hammer);
                s.Tick(2);
                Assert.True(LanlaNia.Patches.BuildGuard.Bypassed);
                Assert.Contains(_game.LogSince(mark), l => l.StartsWith("Warning") && l.Contains("PieceTable.UpdateAvailable"));
                // The workbench still appears, so the piece list was built even though the prefix
                // failed.
                Assert.Contains(hammer.m_shared.m_buildPieces.m_availablePieces.SelectMany(c => c), p => p.name == "piece_workbench");
                Assert.DoesNotContain("MissingMethodException", _game.Errors.ToString());
            }
            finally
            {
                // Only this instance's patches are removed, so the UI's own patches stay in place.
                other.UnpatchAll("tests.other.mod");
                s.Player.UnequipItem(hammer);
            }
        }

        // Another mod's prefix built against another game version.
        static void Broken() => throw new MissingMethodException("PieceTable", "m_gone");

        [Fact]
        public void BuildInfoPanelCountsChestMaterialsAndMarksWhatIsMissing()
        {
            using var s = new Spot(_game, 2300);
            // A bench 7 m to the side. Setting it as the player's station means only the wood
            // counts toward the requirements.
            var bench = s.Spawn<CraftingStation>("piece_workbench", 7, 0);
            var (hammer, chest) = Builder(s, 8);
            s.Player.SetCraftingStation(bench);
            try
            {
                // Chip reads the first requirement cell of the build panel.
                Transform Chip() => Spot.Find(Hud.instance.transform, "build/req0");
                Pick(s, "woodwall");   // 2 wood, 30 in the chest
                Assert.Equal("wood_wall", Selected(s.Player).name);
                Assert.Equal("2", Chip().Find("count").GetComponent<TMP_Text>().text);
                // The chest mark shows that the wood counted comes from the chest, and the check
                // mark shows the need is met.
                Assert.True(Chip().Find("chest").GetComponent<UnityEngine.UI.Image>().enabled);
                Assert.True(Chip().Find("check").GetComponent<UnityEngine.UI.Image>().enabled);

                // Taking 29 of the 30 leaves 1, which is short of the wall's 2, so the check mark
                // goes off.
                chest.GetInventory().RemoveItem("$item_wood", 29);
                s.Tick(2);
                Assert.False(Chip().Find("check").GetComponent<UnityEngine.UI.Image>().enabled);
                Pick(s, "chest");
                // A chest asks for 10 wood, and 1 is still short.
                Assert.Equal("10", Chip().Find("count").GetComponent<TMP_Text>().text);
                Assert.False(Chip().Find("check").GetComponent<UnityEngine.UI.Image>().enabled);
            }
            finally { s.Player.UnequipItem(hammer); }
        }

        [Fact]
        public void CentreMetersShowTheHoveredPiecesHealthAndAStaggerFlash()
        {
            using var s = new Spot(_game, 2400);
            var wall = s.Spawn<WearNTear>("wood_wall", 0, 2);
            var (hammer, chest) = Builder(s, 8);
            try
            {
                // Lowering the wall's health on its ZDO gives the hovered piece damage for the
                // meter to show.
                wall.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 20f);
                s.Tick(2);
                Transform meter = Spot.Find(Hud.instance.transform, "piecehp");
                Assert.True(meter.gameObject.activeInHierarchy);
                Assert.Equal(0f, Spot.Find(Hud.instance.transform, "piecehealth").GetComponent<CanvasGroup>().alpha);   // the game's is hidden
                // Without the hammer the piece meter hides.
                s.Player.UnequipItem(hammer);
                s.Tick(2);
                Assert.False(meter.gameObject.activeInHierarchy);

                CanvasGroup stagger = Spot.Find(Hud.instance.transform, "stagger").GetComponent<CanvasGroup>();
                Assert.Equal(0f, stagger.alpha);
                // Twenty frames bring the flash almost to full. After 150 more it has faded back
                // to nothing.
                Hud.instance.StaggerBarFlash();
                s.Tick(20);
                Assert.True(stagger.alpha > 0.9f);
                s.Tick(150);
                Assert.Equal(0f, stagger.alpha);
            }
            finally { s.Player.UnequipItem(hammer); }
        }

        [Fact]
        public void TheGamesWordsShowOnTheBuildPanelAndTheHoverCard()
        {
            using var s = new Spot(_game, 2600);
            var (hammer, chest) = Builder(s, 8);
            try
            {
                Pick(s, "workbench");
                // The workbench's description comes through in the game's own localized words.
                Assert.Equal("A bench to craft and build at.", Spot.Find(Hud.instance.transform, "build/desc").GetComponent<TMP_Text>().text);
            }
            finally { s.Player.UnequipItem(hammer); }
            // The smelter is placed after the hammer is put away, and 70 frames give the hover
            // card time to fill.
            s.Spawn<Smelter>("smelter", 0, 2);
            s.Tick(70);
            Transform card = Spot.Find(Hud.instance.transform, "hudroot").GetComponentsInChildren<Transform>(true).First(t => t.name == "hover");
            string text = string.Join("\n", card.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text));
            Assert.Contains("Add ore", text);
            // No unresolved bracketed token of lowercase words joined by underscores may be left
            // in the card text.
            Assert.DoesNotMatch(@"\[[a-z]+_[a-z_]+\]", text);
        }

        [Fact]
        public void HoverCardShowsTheSmeltersTimerAndAChestsContents()
        {
            using var s = new Spot(_game, 2500);
            var smelter = s.Spawn<Smelter>("smelter", 0, 2);
            var chest = s.Spawn<Container>("piece_chest_wood", 0, -3);
            s.Tick(2);
            ZDO z = smelter.GetComponent<ZNetView>().GetZDO();
            // One copper ore in slot 0 and a queue of 1 are written onto the smelter's ZDO, which
            // gives the timer something to show.
            z.Set("item0", "CopperOre");
            z.Set(ZDOVars.s_queued, 1);
            s.Tick(70);
            Transform card = Spot.Find(Hud.instance.transform, "hudroot").GetComponentsInChildren<Transform>(true).First(t => t.name == "hover");
            string Text() => string.Join("\n", card.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text));
            Assert.True(card.gameObject.activeInHierarchy);
            Assert.Contains(", 1 queued", Text());   // the smelter's timer line
            Assert.True(Spot.Find(card, "prev").gameObject.activeSelf);   // the queued ore

            // The smelter moves 20 m away and the chest comes 2 m in front, so the hover card
            // switches to the chest.
            smelter.transform.position += new Vector3(0, 0, 20);
            chest.transform.position = s.At + new Vector3(0, 0, 2);
            chest.GetInventory().AddItem("Stone", 7, 1, 0, 0, "");
            s.Tick(20);
            Transform prev = Spot.Find(card, "prev");
            Assert.True(prev.gameObject.activeSelf);
            // The chest preview shows the stone stack's count of 7.
            Assert.Contains(prev.GetComponentsInChildren<TMP_Text>(), t => t.gameObject.activeInHierarchy && t.text == "7");
            // The smelter's line is gone, which shows the card now follows the chest.
            Assert.DoesNotContain("queued", Text());
        }

        [Fact]
        public void HoverCardShowsWhenRawMeatOnTheCookingStationIsCooked()
        {
            using var s = new Spot(_game, 2750);
            s.Spawn<CookingStation>("piece_cookingstation", 0, 2);
            s.Tick(2);
            s.Player.GetInventory().AddItem("RawMeat", 1, 1, 0, 0, "");
            s.Press(KeyCode.E);   // Use puts the raw meat on the grill
            s.Tick(70);
            Transform card = Spot.Find(Hud.instance.transform, "hudroot").GetComponentsInChildren<Transform>(true).First(t => t.name == "hover");
            // The card tells the time until the grilled meat is done.
            Assert.Contains("Cooked meat ready in", Spot.Text(card));
        }
    }
}
