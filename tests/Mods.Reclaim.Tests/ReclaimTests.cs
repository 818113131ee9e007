// Recycle_N_Reclaim loaded: reclaiming in the plug-in's Recycle tab from the mod's own analysis, its
// rate in the settings window, its own tab kept out of the plug-in's panel; with Epic Loot, a magic
// item's row in that tab wears its rarity name and colour.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanlaNia.Core;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class ReclaimTests
    {
        readonly GameFixture _game;
        public ReclaimTests(GameFixture game) { _game = game; }

        static Transform Gui => InventoryGui.instance.transform;

        /// <summary>
        /// Picks the first active row whose visible "n" label contains the name, so a longer name
        /// containing it could match first; First throws when no row matches.
        /// </summary>
        static Transform Row(string name) => Spot.All(Gui)
            .Where(t => t.name.StartsWith("row") && t.gameObject.activeInHierarchy && t.Find("n") && t.Find("n").gameObject.activeSelf)
            .First(t => t.Find("n").GetComponent<TMP_Text>().text.Contains(name));

        [Fact]
        public void ItsAnalysisFillsTheRecycleTabAndItsReclaimRunsFromIt()
        {
            // The using declaration disposes the Spot when the test ends, after the finally block
            // has run.
            using var s = new Spot(_game, 3500);
            Player p = s.Player;
            Inventory inv = p.GetInventory();
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            s.Tick(2);
            int wood = inv.CountItems("$item_wood");
            ItemDrop.ItemData shield = ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.Clone();
            shield.m_dropPrefab = ObjectDB.instance.GetItemPrefab("ShieldWood");
            // Scans rows 1 to 3 only, skipping row 0, where RecycleTests shows a recycle asks for
            // confirmation first; with a width of 8, i runs from 8 to 31, i = 8 maps to (0, 1) and
            // i = 31 to (7, 3), and the first empty cell wins.
            Vector2i free = Enumerable.Range(inv.GetWidth(), inv.GetWidth() * 3).Select(i => new Vector2i(i % inv.GetWidth(), i / inv.GetWidth()))
                .First(v => inv.GetItemAt(v.x, v.y) == null);
            Assert.True(inv.AddItem(shield, free));
            ItemDrop.ItemData axe = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone");
            // The axe is equipped only if it was not already, and the finally block unequips it
            // only in that case, leaving the player as found.
            bool worn = axe.m_equipped;
            if (!worn) Assert.True(p.EquipItem(axe));
            try
            {
                s.Press(KeyCode.E);
                s.Tick(30);
                // Its own tab is up in the game's tab bar, and not copied into the plug-in's.
                Assert.True(Spot.Find(Gui, "ReclaimTab").gameObject.activeSelf);
                // Tabs 5 to 7 of the plug-in's panel are checked so the mod's tab is not
                // duplicated there.
                for (int i = 5; i < 8; i++) Assert.DoesNotContain("Reclaim", Spot.Text(Spot.Find(Gui, "craft/tab" + i)));

                // The plug-in's tab2 is the Recycle tab, and it must be shown before it is
                // clicked.
                Transform tab = Spot.Find(Gui, "craft/tab2");
                Assert.True(tab.gameObject.activeSelf);
                Spot.Click(tab);
                s.Tick(5);
                // The worn axe's row gives the mod's first reason, its markup stripped.
                Assert.Contains("Equipped items can't be reclaimed", Spot.Text(Row(Loc.Item("$item_axe_stone"))));

                // Selecting the shield's row fills chip0 with the first resource it returns.
                Spot.Click(Row(Loc.Item("$item_shield_wood")));
                s.Tick(5);
                Transform chip = Spot.Find(Gui, "craft/chip0");
                Assert.Contains("+5", Spot.Text(chip));   // half of the shield's 10 wood
                Spot.Click(Spot.Find(Gui, "craft/craft"));
                s.Tick(3);
                Assert.False(inv.ContainsItem(shield));
                // The reclaim removes the shield and adds exactly the 5 wood the chip promised.
                Assert.Equal(wood + 5, inv.CountItems("$item_wood"));
            }
            finally
            {
                if (!worn) p.UnequipItem(axe);
                if (inv.ContainsItem(shield)) inv.RemoveItem(shield);
                // Only wood gained beyond the starting count is taken back, so the player's own
                // wood stays; if the reclaim never ran, extra is zero and nothing is removed.
                int extra = inv.CountItems("$item_wood") - wood;
                if (extra > 0) inv.RemoveItem("$item_wood", extra);
            }
        }

        [Fact]
        public void AMagicItemsRowInTheRecycleTabWearsItsRarityNameAndColour()
        {
            using var s = new Spot(_game, 3700);
            Inventory inv = s.Player.GetInventory();
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            s.Tick(2);
            ItemDrop.ItemData shield = ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.Clone();
            shield.m_dropPrefab = ObjectDB.instance.GetItemPrefab("ShieldWood");
            // Writing Epic Loot's rarity key into the item's custom data marks this copy Rare
            // without changing the prefab.
            shield.m_customData[global::EpicLoot.ItemDataExtensions.RarityKey] = "Rare";
            Assert.True(inv.AddItem(shield));
            try
            {
                s.Press(KeyCode.E);
                s.Tick(30);
                Spot.Click(Spot.Find(Gui, "craft/tab2"));
                s.Tick(5);
                // The row is found by the "Rare " prefix before the localised name, so a row
                // without the prefix makes Row throw here.
                TMP_Text name = Row("Rare " + Loc.Item("$item_shield_wood")).Find("n").GetComponent<TMP_Text>();
                Color rare = global::EpicLoot.ItemDataExtensions.GetRarityColor(shield);
                // Only red, green and blue are compared, so the label's alpha may differ from the
                // rarity colour.
                Assert.Equal((rare.r, rare.g, rare.b), (name.color.r, name.color.g, name.color.b));
            }
            finally
            {
                if (inv.ContainsItem(shield)) inv.RemoveItem(shield);
            }
        }

        [Fact]
        public void TheSettingsWindowShowsItsRate()
        {
            using var s = new Spot(_game, 3600);
            s.Press(KeyCode.Tab);
            Transform panel = Gui.Find("LanlaNia_Dialogs/settings/panel");
            // The gear button on the plug-in's tab panel opens the settings window, and tab8 in
            // its side list holds the mod's options.
            Spot.Click(InventoryGuiPatches.Tabs.Panel.Find("gear"));
            s.Tick(3);
            Assert.True(InventoryGuiPatches.Settings.Shown);
            Spot.Click(panel.Find("sidelist/content/tab8"));
            s.Tick(3);
            // Rich-text tags are stripped from each label with the regex before comparing, so a
            // coloured or bold label still matches the option's localised name.
            Transform row = panel.Find("list/content").Cast<Transform>().First(r => r.gameObject.activeSelf
                && r.Find("l") is Transform l && Regex.Replace(l.GetComponent<TextMeshProUGUI>().text, "<[^>]+>", "") == Loc.OptRecycleShare);
            Assert.Contains("50%", Spot.Text(row));
            // Closing and waiting 20 ticks leaves no settings window open for the next test in the
            // collection.
            Spot.Click(panel.Find("close"));
            s.Tick(20);
        }
    }
}
