// Balrond Runeforging, loaded before the plug-in: an item's rarity frames its cell and colours its name
// and tooltip header; its skill is named in the skills window; its Improve tab works inside the
// plug-in's crafting panel, with progress, cost and materials pulled from nearby chests.
using System.Linq;
using BalrondItemRarity;
using BalrondItemRarity.UI;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TalmeVikUI.Tests.Drive;
using static TalmeVikUI.Tests.Spot;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class RuneTests
    {
        /// <summary>
        /// This custom data key holds the item's rarity as a number string.
        /// </summary>
        const string Key = "Balrond.Rarity";
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public RuneTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void RarityFramesTheCellAndColoursTheTooltipsHeader()
        {
            var shield = Own(Inv, "ShieldWood", 1, 5, 2);
            // The value "2" is written, and the frame and header are compared with the colour
            // RarityConfig gives for Rare.
            shield.m_customData[Key] = "2";
            Color rare = RarityConfig.Get(ItemRarity.Rare).Color;
            try
            {
                Open(_g);
                _g.Tick(40);
                Image rar = Cell(Gui.m_playerGrid, shield.m_gridPos).GetComponentsInChildren<Image>(true).First(i => i.name == "rar");
                Assert.True(rar.enabled);
                // Only the blue channel is compared, to three decimal places.
                Assert.Equal(rare.b, rar.color.b, 3);

                Transform tip = Hover(_g, Gui.m_playerGrid, shield.m_gridPos);
                TextMeshProUGUI title = tip.Find("t").GetComponent<TextMeshProUGUI>();
                Assert.Equal("Wood shield", title.text);
                Assert.Equal(rare.b, title.color.b, 3);
                string[] texts = tip.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
                // One tip line must name the mod and the rarity, and no text may contain the
                // diamond glyph.
                Assert.Contains(texts, t => t.Contains("Balrond Runeforging · Rare"));
                Assert.DoesNotContain(texts, t => t.Contains("◆"));
            }
            finally { Close(_g); Inv.RemoveItem(shield); }
        }

        [Fact]
        public void ItsSkillIsNamedInTheSkillsWindow()
        {
            Open(_g);
            try
            {
                // tab1 on the plug-in's tab panel opens the skills dialog; twelve frames pass
                // before it is read.
                ClickNamed(InventoryGuiPatches.Tabs.Panel, "tab1");
                _g.Tick(12);
                Transform panel = InventoryGui.instance.transform.Find("LanlaNia_Dialogs").Find("skills/panel");
                Assert.Contains(panel.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Runeforging");
            }
            finally { Close(_g); }
        }

        [Fact]
        public void ItsImproveTabRunsInTheCraftingPanelTakingTheCostFromANearbyChest()
        {
            // This is the leather tunic the player starts with; First throws if there is none.
            var tunic = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_chest_leather");
            var hide = Inv.AddItem("DeerHide", 1, 1, 0, 0L, "");      // the tunic's recipe becomes known
            _g.Tick(2);
            // The hide is removed again, so the bags hold none.
            Inv.RemoveItem(hide);
            // The chest stands 4 m behind the player.
            var chest = Spawn("piece_chest_wood", _p.transform.position + new Vector3(0f, 0f, -4f)).GetComponent<Container>();
            _g.Tick(2);
            // Six hides go into the chest, which leaves the chest as the only source for the cost.
            chest.GetInventory().AddItem("DeerHide", 6, 1, 0, 0L, "");
            GameObject bench = AtBench(_g, _p);
            try
            {
                ClickNamed(Gui.transform, "tab3");
                _g.Tick(3);
                // tab3 turns the mod's Improve state on, and the tunic's row shows the step from
                // Common to Uncommon.
                Assert.True(ImproveUIState.Active);
                Transform row = Rows().First(r => r.Find("n").GetComponent<TMP_Text>().text.Contains("Leather tunic"));
                Assert.Contains(row.GetComponentsInChildren<TMP_Text>(), t => t.text == "Common → Uncommon");
                ClickOn(row);
                _g.Tick(3);

                Transform button = Find(Gui.transform, "craft/craft");
                ClickOn(button);
                _g.Tick(10);
                // Ten frames after the click the item is improving: the button shows
                // Loc.ImprovingNow and its bar is partly filled, between 0 and 1.
                Assert.True(ImproveUIState.IsImproving);
                Assert.Contains(button.GetComponentsInChildren<TMP_Text>(), t => t.text == LanlaNia.Core.Loc.ImprovingNow);
                var bar = (RectTransform)button.Find("prog");                               // its timer as progress
                Assert.True(bar.gameObject.activeSelf && bar.anchorMax.x > 0f && bar.anchorMax.x < 1f);
                Assert.Equal(0, chest.GetInventory().CountItems("$item_deerhide"));       // pulled into the bags
                _g.Tick(150);
                // After 150 more frames the rarity reads "1", no hides are left in the bags, and
                // the skill stands at level 1.
                Assert.Equal("1", tunic.m_customData[Key]);
                Assert.Equal(0, Inv.CountItems("$item_deerhide"));
                Assert.Equal(1f, _p.GetSkillLevel(RuneforgingPlugin.Skill));

                // Going back to tab0 ends Improve mode and returns to the craft tab.
                ClickNamed(Gui.transform, "tab0");
                _g.Tick(3);
                Assert.False(ImproveUIState.Active);
                Assert.True(Gui.InCraftTab());
            }
            finally
            {
                Close(_g);
                ZNetScene.instance.Destroy(bench);
                ZNetScene.instance.Destroy(chest.gameObject);
                // The rarity key is removed and the skill set back to 0, so later tests start from
                // a plain tunic and no skill.
                tunic.m_customData.Remove(Key);
                var skill = _p.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == RuneforgingPlugin.Skill);
                skill.m_level = 0f;
            }
        }
    }
}
