// Valheim Enchantment System, loaded before the plug-in: enchant levels on cells, tooltips, crafting
// rows and sorting; the plug-in's enchant panel in place of its window, attempts through it; its guide
// in the plug-in's guide view; its result notices announced; scrolls combined by a right click; scrolls
// in nearby chests counted and spent.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemDataManager;
using kg.ValheimEnchantmentSystem;
using kg.ValheimEnchantmentSystem.Items_Structures;
using kg.ValheimEnchantmentSystem.UI;
using LanlaNia;
using LanlaNia.Inv;
using LanlaNia.Mods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static TalmeVikUI.Tests.Drive;
using static TalmeVikUI.Tests.Spot;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class VesTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public VesTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void LevelShowsOnCellsTooltipsCraftRowsAndInSorting()
        {
            // This checks that the mod is on and its bridge is ready.
            Assert.True(Ves.On && VesBridge.Ready);
            // Both tunics sit in row 3, at columns 6 and 7, so before sorting the low one comes
            // first in grid order.
            var low = Own(Inv, "ArmorLeatherChest", 1, 6, 3);
            var high = Own(Inv, "ArmorLeatherChest", 1, 7, 3);
            SetLevel(low, 1);
            SetLevel(high, 3);
            var bench = Spawn("piece_workbench", _p.transform.position + new Vector3(0f, 0f, 2f));
            ConfigEntry<KeyboardShortcut> sort = Plugin.SortKeys[0];
            try
            {
                Open(_g);
                GameObject cell = Cell(Gui.m_playerGrid, high.m_gridPos);
                Assert.Equal("+3", Badge(cell));
                // Its own "+N" label is not painted while the plug-in draws the cells; it is when handed
                // back on the settings window's mods tab, and hidden again when taken back there.
                Assert.Null(cell.transform.Find("VES_Level"));
                // CellsOwner(1) hands the cells to the mod, which turns the override off and
                // brings up its "+3" label; CellsOwner(0) takes them back and hides the label.
                CellsOwner(1);
                Assert.False(Plugin.OverrideVesCells.Value);
                Assert.Equal("+3", cell.transform.Find("VES_Level").GetComponent<UnityEngine.UI.Text>().text);
                CellsOwner(0);
                Assert.False(cell.transform.Find("VES_Level").gameObject.activeSelf);

                // The tooltip header must contain "+3", and one line must read "Enchantment
                // level".
                Transform tip = Hover(_g, Gui.m_playerGrid, high.m_gridPos);
                Assert.Contains("+3", tip.Find("t").GetComponent<TextMeshProUGUI>().text);
                Assert.Contains(All(tip), t => t.GetComponent<TextMeshProUGUI>()?.text == "Enchantment level");   // its line's word, not the raw key

                // Sorting is bound to F4; afterwards the higher level must come before the lower
                // one, and the message prints both positions if it does not.
                sort.Value = new KeyboardShortcut(KeyCode.F4);
                _g.Press(KeyCode.F4);
                Assert.True(Index(high) < Index(low), high.m_gridPos + " " + low.m_gridPos);

                // The inventory is closed before E opens the crafting panel at the bench 2 m
                // ahead.
                Close(_g);
                var hide = Inv.AddItem("DeerHide", 1, 1, 0, 0L, "");      // the tunic's recipe becomes known
                _g.Tick(2);
                Inv.RemoveItem(hide);
                _g.Press(KeyCode.E);
                _g.Tick(2);
                Assert.True(InventoryGui.IsVisible());
                // On the upgrade tab, the tunic's row must show its level.
                Gui.m_tabUpgrade.onClick.Invoke();
                _g.Tick(3);
                Assert.Contains(RowNames(), r => r.Contains("Leather tunic") && r.Contains("+3"));
            }
            finally
            {
                // The sort key is set back to its configured default.
                sort.Value = (KeyboardShortcut)sort.DefaultValue;
                Close(_g);
                ZNetScene.instance.Destroy(bench);
                Inv.RemoveItem(low);
                Inv.RemoveItem(high);
            }
        }

        [Fact]
        public void ItsWindowOpensThePanelThatPreviewsAndMakesTheAttemptThroughItsSideEffects()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 3);
            // The bags hold one plain scroll at (3,3) and one blessed scroll at (4,3).
            var scroll = Own(Inv, ScrollRegistry.Scroll, 1, 3, 3);
            var blessed = Own(Inv, ScrollRegistry.Blessed, 1, 4, 3);
            try
            {
                Open(_g);
                _g.Press(KeyCode.K);                                  // its key opens its window...
                _g.Tick(3);
                Assert.True(EnchantView.Instance.Shown);              // ...which is the plug-in's panel
                Assert.False(Window("VES_UI").activeSelf);
                Assert.True(VES_UI.IsVisible());

                Click(Gui.m_playerGrid, shield.m_gridPos);            // a pick seats the item
                _g.Tick(2);
                Transform panel = Panel();
                // With the shield seated, the panel reads "100%" in cv, rn ends with "1/1", and rs
                // names the plain scroll.
                Assert.Equal("100%", Text(panel, "cv"));
                Assert.EndsWith("1/1", Text(panel, "rn"));
                Assert.Equal(LanlaNia.Core.Loc.VesScroll, Text(panel, "rs"));
                // The bless button switches rs to the blessed scroll.
                ClickNamed(panel, "bless");
                _g.Tick(2);
                Assert.Equal(LanlaNia.Core.Loc.VesBlessed, Text(panel, "rs"));

                // Space makes the attempt; 80 frames later the shield is at level 1, the blessed
                // scroll is spent and the plain one is kept.
                _g.Press(KeyCode.Space);
                _g.Tick(80);
                Assert.Equal(1, Level(shield));
                Assert.Equal(0, Inv.CountItems("$ves_scroll_blessed"));
                Assert.Equal(1, Inv.CountItems("$ves_scroll"));
                Assert.Equal("Enchantment succeeded", Text(panel, "res"));
                Assert.False(Notifications_UI.UI.activeSelf);             // its notice of this attempt closed

                _g.Press(KeyCode.Space);                              // again, on the same item
                _g.Tick(2);
                // At level 1, the preview for the next attempt reads "90%".
                Assert.Equal("90%", Text(panel, "cv"));
            }
            finally { Close(_g); Inv.RemoveItem(shield); Inv.RemoveItem(scroll); Inv.RemoveItem(blessed); }
        }

        [Fact]
        public void ItsGuideOpensInTheGuideViewOnTheSeatedItem()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 3);
            try
            {
                Open(_g);
                _g.Press(KeyCode.K);
                Click(Gui.m_playerGrid, shield.m_gridPos);
                _g.Tick(2);
                // The panel's info button opens the plug-in's guide view, while the mod's own
                // VES_Info window stays inactive.
                ClickNamed(Panel(), "info");
                _g.Tick(3);
                Assert.True(GuideView.Visible);
                Assert.False(Window("VES_Info").activeSelf);
                // The private _entries list is read through Traverse; it must hold exactly one
                // entry, whose body is the item's name.
                var entries = Traverse.Create(GuideView.Instance).Field<List<VesEntry>>("_entries").Value;
                Assert.Equal("Wood shield", Assert.Single(entries).Body);
                Assert.Equal(3, entries[0].Icons.Count);              // the item and its two scrolls
            }
            finally { GuideView.Instance.Hide(); _g.Tick(2); Close(_g); Inv.RemoveItem(shield); }
        }

        [Fact]
        public void ItsResultNoticeIsAnnouncedInItsPlace()
        {
            // The package carries two strings and three ints and goes to everybody through the
            // routed RPC; the mod's notice popup must stay closed.
            var pkg = new ZPackage();
            pkg.Write("Ragnar"); pkg.Write("ShieldWood"); pkg.Write(0); pkg.Write(2); pkg.Write(3);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VES_EnchantNotification", pkg);
            _g.Tick(2);
            Assert.False(Notifications_UI.UI.activeSelf);
            bool shown = false;
            // This polls for up to 120 frames until both the item's name and the sender's name are
            // visible on the HUD.
            for (int i = 0; i < 120 && !shown; i++) { _g.Tick(); shown = Shows("Wood shield") && Shows("Ragnar"); }
            Assert.True(shown);
        }

        [Fact]
        public void RightClickCombinesScrollsOrOpensThePanelWhenTooFew()
        {
            // A stack of three plain scrolls sits at (4,3).
            var three = Own(Inv, ScrollRegistry.Scroll, 3, 4, 3);
            try
            {
                Open(_g);
                // The hover tip over the stack must offer the combine action.
                Assert.Contains(All(Hover(_g, Gui.m_playerGrid, three.m_gridPos)), t => t.GetComponent<TextMeshProUGUI>()?.text == LanlaNia.Core.Loc.VesCombine);
                Click(Gui.m_playerGrid, three.m_gridPos, right: true);
                _g.Tick(2);
                // A right click on three scrolls leaves no plain scroll and one blessed scroll,
                // and does not ask for the panel.
                Assert.Equal(0, Inv.CountItems("$ves_scroll"));
                Assert.Equal(1, Inv.CountItems("$ves_scroll_blessed"));
                Assert.False(EnchantView.Wanted);

                var two = Own(Inv, ScrollRegistry.Scroll, 2, 4, 3);
                // Two scrolls are too few to combine, so both stay and the panel opens instead.
                Click(Gui.m_playerGrid, two.m_gridPos, right: true);
                _g.Tick(3);
                Assert.Equal(2, Inv.CountItems("$ves_scroll"));
                Assert.True(EnchantView.Instance.Shown);
            }
            finally
            {
                Close(_g);
                Inv.RemoveItem("$ves_scroll", Inv.CountItems("$ves_scroll"));
                Inv.RemoveItem("$ves_scroll_blessed", Inv.CountItems("$ves_scroll_blessed"));
            }
        }

        [Fact]
        public void ScrollsInANearbyChestAreCountedAndSpent()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 3);
            // The chest stands 3 m behind the player and holds the only plain scroll.
            var chest = Spawn("piece_chest_wood", _p.transform.position + new Vector3(0f, 0f, -3f)).GetComponent<Container>();
            _g.Tick(2);
            chest.GetInventory().AddItem(ScrollRegistry.Scroll, 1, 1, 0, 0L, "");
            try
            {
                Open(_g);
                _g.Press(KeyCode.K);
                Click(Gui.m_playerGrid, shield.m_gridPos);
                _g.Tick(2);
                // The panel reads "1/1" with the scroll only in the chest; after the attempt the
                // chest is left with no scroll.
                Assert.EndsWith("1/1", Text(Panel(), "rn"));
                _g.Press(KeyCode.Space);
                _g.Tick(80);
                Assert.Equal(1, Level(shield));
                Assert.Equal(0, chest.GetInventory().CountItems("$ves_scroll"));
            }
            finally { Close(_g); ZNetScene.instance.Destroy(chest.gameObject); Inv.RemoveItem(shield); }
        }

        // The settings window opened from the inventory's gear, a click on the cells row's owner
        // (0 the plug-in, 1 the mod) on the mods tab, and the window closed.
        void CellsOwner(int i)
        {
            // This is the settings panel under the plug-in's dialogs root.
            Transform win = Gui.transform.Find("LanlaNia_Dialogs/settings/panel");
            ClickOn(LanlaNia.Patches.InventoryGuiPatches.Tabs.Panel.Find("gear"));
            _g.Tick(3);
            // tab8 in the side list is the mods tab.
            ClickOn(win.Find("sidelist/content/tab8"));
            _g.Tick(2);
            // Only active rows are searched, and r.Find("l") skips rows without a label; the row
            // is the one whose label equals Loc.OptOverrideVesCells.
            Transform row = win.Find("list/content").Cast<Transform>().First(r => r.gameObject.activeSelf && r.Find("l")
                && r.Find("l").GetComponent<TextMeshProUGUI>().text == LanlaNia.Core.Loc.OptOverrideVesCells);
            // The owner buttons are named t0 and t1 under "ow", picked by i.
            ClickOn(row.Find("ow/t" + i));
            _g.Tick(2);
            ClickOn(win.Find("close"));
            // Twenty frames pass after closing, before the cells are read.
            _g.Tick(20);
        }

        // Test setup: the level written in the item's data, as the mod keeps it.
        static void SetLevel(ItemDrop.ItemData item, int level)
        {
            // The level is kept in the item's data under an empty key; Save writes the changed
            // level back, and Ves.Forget runs afterwards.
            var e = item.Data().GetOrCreate<Enchantment_Core.Enchanted>("");
            e.level = level;
            e.Save();
            Ves.Forget();
        }

        /// <summary>
        /// An item with no enchantment data reads as level 0.
        /// </summary>
        static int Level(ItemDrop.ItemData item) => item.Data().Get<Enchantment_Core.Enchanted>("")?.level ?? 0;

        /// <summary>
        /// Cells are indexed row by row as y × width + x; with a width of 8, (6,3) gives 30 and
        /// (7,3) gives 31.
        /// </summary>
        int Index(ItemDrop.ItemData it) => it.m_gridPos.y * Inv.GetWidth() + it.m_gridPos.x;

        // The plug-in's level badge on a cell.
        static string Badge(GameObject cell) =>
            cell.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.transform.parent.name == "en" && t.gameObject.activeInHierarchy)?.text;

        // The stand-in's own window of that name.
        static GameObject Window(string name) => BepInEx.Bootstrap.Chainloader.PluginInfos[EnchantPlugin.Guid].Instance.transform.Find(name).gameObject;

        /// <summary>
        /// The private _panel field of the view is read through Traverse.
        /// </summary>
        static Transform Panel() => Traverse.Create(EnchantView.Instance).Field<RectTransform>("_panel").Value;

        /// <summary>
        /// This throws if the named child or its text component is missing.
        /// </summary>
        static string Text(Transform root, string name) => root.Find(name).GetComponent<TextMeshProUGUI>().text;

        // A text shown on the HUD (not faded out) that holds the words.
        static bool Shows(string words)
        {
            // Only active texts under the HUD root are searched.
            foreach (TMP_Text t in LanlaNia.Hud.HudRoot.Root.GetComponentsInChildren<TMP_Text>())
            {
                if (!t.text.Contains(words)) continue;
                // The alpha of every CanvasGroup from the text up to the root is multiplied
                // together, so a single zero hides the text: 1 × 0.5 × 0 = 0.
                float a = 1f;
                for (Transform p = t.transform; p; p = p.parent)
                    foreach (CanvasGroup g in p.GetComponents<CanvasGroup>()) a *= g.alpha;
                if (a > 0f) return true;
            }
            return false;
        }
    }
}
