// Path of Valheiman's chest talents: crafting from chests locked until its talent is taken, its chest
// radius bounding the plug-in's reach, its own chest checks held while the plug-in's are on and its
// radius view offered while they are not, its own chest crafting taking from its chests; its portal
// ore check on the cells.
using System.Linq;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Net;
using PassiveTree;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Plugin = LanlaNia.Plugin;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovChestTests
    {
        readonly GameFixture _game;
        public PovChestTests(GameFixture game) { _game = game; }

        // Whether one of its Conveniences patch classes is on the method.
        static bool Patched(System.Reflection.MethodBase m, string cls)
        {
            HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
            return info != null && info.Prefixes.Concat(info.Postfixes).Any(p => p.PatchMethod.DeclaringType.Name == cls);
        }

        static readonly System.Reflection.MethodBase ItemsCheck = AccessTools.Method(typeof(Player), "HaveRequirementItems");
        static readonly System.Reflection.MethodBase LineCheck = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
        static readonly System.Reflection.MethodBase PieceCheck = AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) });

        static void Click(Component c) => ExecuteEvents.Execute<IPointerClickHandler>(c.gameObject,
            new PointerEventData(EventSystem.current), (h, d) => h.OnPointerClick((PointerEventData)d));

        [Fact]
        public void ItsTalentsGateChestCraftingAndItsChecksGiveWayToThePlugIns()
        {
            Player me = _game.EnterWorld();
            Vector3 home = me.transform.position;
            Vector3 at = new Vector3(3000f, 0f, 0f);
            me.transform.position = at;
            StatSet stats = Progress.Current.Stats;
            GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at + new Vector3(0, 0, 2), Quaternion.identity);
            GameObject box = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + new Vector3(0, 0, -12), Quaternion.identity);
            _game.Tick(2);
            Container chest = box.GetComponent<Container>();
            chest.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            try
            {
                // Locked until its talent is taken: its own checks stay and the plug-in takes nothing.
                PovRarityTests.Reapply(_game);
                Assert.False(Policy.CanFromChests);
                Assert.Equal(0, Stock.FromChests(me, "$item_wood"));
                Assert.True(Patched(ItemsCheck, "Player_HaveRequirementItems"));
                Assert.True(Patched(LineCheck, "InventoryGui_SetupRequirement_Chests"));
                Assert.True(Patched(PieceCheck, "Player_HaveRequirements_Piece"));

                // Taken: the plug-in's chest crafting and building take over and hold its checks; its
                // radius (ten metres and five more) bounds the plug-in's reach.
                stats.Set(Stat.CraftFromChests, 1f);
                stats.Set(Stat.ChestRadius, 5f);
                _game.Tick();
                PovRarityTests.Reapply(_game);
                Assert.True(Policy.CanFromChests);
                Assert.False(Patched(ItemsCheck, "Player_HaveRequirementItems"));
                Assert.False(Patched(LineCheck, "InventoryGui_SetupRequirement_Chests"));
                Assert.False(Patched(PieceCheck, "Player_HaveRequirements_Piece"));
                Assert.Equal(15f, Policy.MaxChestRange);
                Assert.Equal(10, Stock.FromChests(me, "$item_wood"));
                stats.Set(Stat.ChestRadius, 0f);
                _game.Tick(2);
                Assert.Equal(10f, Policy.MaxChestRange);
                Assert.Equal(0, Stock.FromChests(me, "$item_wood"));

                // Its chests left to it: its checks come back, its count is used, and the crafting
                // station offers its radius view, whose button shows its ring.
                stats.Set(Stat.ChestRadius, 5f);
                Plugin.OverridePovChests.Value = false;
                PovRarityTests.Reapply(_game);
                Assert.True(Patched(ItemsCheck, "Player_HaveRequirementItems"));
                Assert.True(Patched(LineCheck, "InventoryGui_SetupRequirement_Chests"));
                Assert.True(Patched(PieceCheck, "Player_HaveRequirements_Piece"));
                Assert.Equal(10, Stock.FromChests(me, "$item_wood"));
                _game.Press(KeyCode.E);
                _game.Tick(3);
                Assert.Equal(bench.GetComponent<CraftingStation>(), me.GetCurrentCraftingStation());
                Transform radius = InventoryGui.instance.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "radius");
                Assert.NotNull(radius);
                Click(radius.GetComponentInChildren<UIInputHandler>() ?? (Component)radius);
                _game.Tick(2);
                Assert.True(ChestRadius.Showing);
                Transform ring = me.transform.Find("PT_ChestRadius");
                Assert.Equal(30f, ring.localScale.x);
            }
            finally
            {
                Plugin.OverridePovChests.Value = true;
                ChestRadius.Showing = false;
                ChestRadiusView.Ensure();
                stats.Set(Stat.CraftFromChests, 0f);
                stats.Set(Stat.ChestRadius, 0f);
                PovRarityTests.Reapply(_game);
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                ZNetScene.instance.Destroy(bench);
                ZNetScene.instance.Destroy(box);
                me.transform.position = home;
                _game.Tick(20);
            }
        }

        // Taking its chest talents in play hands chest crafting to the plug-in at once: its own checks
        // are held, so a chest 16 m from the bench, within its reach of 20 m but past the plug-in's
        // 15 m, gives nothing.
        [Fact]
        public void TakingItsChestTalentHoldsItsChecksAtOnce()
        {
            using var s = new Spot(_game, 3200f);
            StatSet stats = Progress.Current.Stats;
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            Container box = s.Spawn<Container>("piece_chest_wood", 0, 18);
            s.Tick(2);
            box.GetInventory().AddItem("DeerHide", 6, 1, 0, 0, "");
            Recipe tunic = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_ArmorLeatherChest");
            try
            {
                _game.Press(KeyCode.E);
                _game.Tick(3);
                stats.Set(Stat.ChestRadius, 10f);
                stats.Set(Stat.CraftFromChests, 1f);
                _game.Tick(3);
                Assert.False(s.Player.HaveRequirements(tunic, false, 1));
            }
            finally
            {
                stats.Set(Stat.CraftFromChests, 0f);
                stats.Set(Stat.ChestRadius, 0f);
            }
        }

        // With its chests left to it, a craft at the workbench takes the carried wood first, then the wood
        // of a chest within its radius.
        [Fact]
        public void ItsChestCraftingTakesTheMaterialsFromItsChests()
        {
            using var s = new Spot(_game, 3200f);
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            Container chest = s.Spawn<Container>("piece_chest_wood", 0, -6);
            s.Tick(2);
            Inventory inv = s.Player.GetInventory();
            foreach (var wood in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList())
                chest.GetInventory().MoveItemToThis(inv, wood);
            inv.AddItem("Wood", 4, 1, 0, 0, "");
            int stored = chest.GetInventory().CountItems("$item_wood");
            StatSet stats = Progress.Current.Stats;
            stats.Set(Stat.CraftFromChests, 1f);
            Plugin.OverridePovChests.Value = false;
            PovRarityTests.Reapply(_game);
            try
            {
                s.Press(KeyCode.E);
                Transform row = Spot.All(InventoryGui.instance.transform).First(t => t.name.StartsWith("row") && t.gameObject.activeInHierarchy
                    && t.Find("n") && t.Find("n").GetComponent<TMPro.TMP_Text>().text.Contains("Wood shield"));
                Spot.Click(row);
                Spot.Click(Spot.Find(InventoryGui.instance.transform, "craft/craft"));
                s.Tick(150);
                Assert.Equal(1, inv.CountItems("$item_shield_wood"));
                Assert.Equal(0, inv.CountItems("$item_wood"));
                Assert.Equal(stored - 6, chest.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                Plugin.OverridePovChests.Value = true;
                stats.Set(Stat.CraftFromChests, 0f);
                PovRarityTests.Reapply(_game);
            }
        }

        // Its portal talent lets ore through portals, so the cell's no-portal mark goes; its build
        // economy cuts the cost the build panel shows.
        [Fact]
        public void ItsPortalOreAndBuildCostCutShow()
        {
            Player me = _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            Inventory inv = me.GetInventory();
            ItemDrop.ItemData ore = inv.AddItem("CopperOre", 5, 1, 0, 0, "");
            ItemDrop.ItemData hammer = inv.GetItem("$item_hammer");
            try
            {
                if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(3);
                InventoryElement cell = PovRarityTests.CellOf(ore);
                UnityEngine.UI.Image NoPort() => cell.GetComponentsInChildren<UnityEngine.UI.Image>(true).First(i => i.name == "np" || i.transform.parent.name == "np");
                Assert.True(NoPort().enabled);
                stats.Set(Stat.PortalMetal, 1f);
                _game.Tick(35);
                Assert.False(NoPort().enabled);
                _game.Press(KeyCode.Tab);
                _game.Tick(20);

                // Half off the cost of the piece in hand.
                me.EquipItem(hammer);
                _game.Tick(3);
                me.GetBuildSelection(out Piece piece, out _, out _, out _, out _);
                int need = piece.m_resources[0].GetAmount(0);
                Transform panel = LanlaNia.Hud.HudRoot.Root.GetComponentsInChildren<Transform>().First(t => t.name == "build");
                string[] Counts() => panel.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();
                Assert.Contains(need.ToString(), Counts());
                stats.Set(Stat.BuildCostReduction, 0.5f);
                _game.Tick(20);
                Assert.Contains(Mathf.CeilToInt(need * 0.5f).ToString(), Counts());
                Assert.DoesNotContain(need.ToString(), Counts());
            }
            finally
            {
                stats.Set(Stat.PortalMetal, 0f);
                stats.Set(Stat.BuildCostReduction, 0f);
                me.UnequipItem(hammer);
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                inv.RemoveItem(ore);
                _game.Tick(20);
            }
        }
    }
}
