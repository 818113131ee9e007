// Path of Valheiman's item rarity and affixes: drawn by the plug-in on its cells and tooltips while its
// rarity override is on (its own slot skin held), by its own frames while it is off.
using System.Linq;
using HarmonyLib;
using Plugin = LanlaNia.Plugin;
using PassiveTree;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovRarityTests
    {
        readonly GameFixture _game;
        public PovRarityTests(GameFixture game) { _game = game; }

        // A [Server] setting flipped off and on again: the plug-in applies its limits anew.
        internal static void Reapply(GameFixture game)
        {
            var e = (BepInEx.Configuration.ConfigEntry<bool>)Plugin.ServerConfig[new BepInEx.Configuration.ConfigDefinition("Server", "AllowCompass")];
            e.Value = !e.Value;
            e.Value = !e.Value;
            game.Tick(2);
        }

        // The cell of the player's grid that an item lies in.
        internal static InventoryElement CellOf(ItemDrop.ItemData item) =>
            InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
                .First(e => e.Position.x == item.m_gridPos.x && e.Position.y == item.m_gridPos.y);

        static bool SkinPatched() =>
            Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGrid), "UpdateGui")).Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(InventorySlotSkin));

        [Fact]
        public void ItsRarityAndAffixesShowOnCellsAndTooltips()
        {
            Player me = _game.EnterWorld();
            ItemDrop.ItemData axe = me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone");
            axe.m_customData[Rarity.Key] = "rare";
            axe.m_customData[ItemTooltip.AffixKey + "0"] = "Keen|+5% critical chance";
            axe.m_customData[ItemTooltip.AffixKey + "1"] = "Warding|";
            Rarity.Style rare = Rarity.All.First(s => s.Id == "rare");
            try
            {
                if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(5);
                InventoryElement cell = CellOf(axe);

                // Its own slot skin is held while the plug-in draws rarity: its frame stays off and
                // the cell carries the rarity in the plug-in's style.
                Assert.False(SkinPatched());
                Transform frame = cell.m_button.transform.Find(InventorySlotFrame.Name);
                Assert.True(frame == null || !frame.gameObject.activeSelf);
                Image ring = cell.GetComponentsInChildren<Image>().First(i => i.name == "rar" || i.name == "rarring" || i.transform.parent.name == "rar" || i.transform.parent.name == "rarring");
                Assert.True(ring.enabled);
                Assert.Equal(rare.Rail.r, ring.color.r, 2);
                Assert.Equal(rare.Rail.g, ring.color.g, 2);

                // The tooltip names its rarity and lists its affixes, one that does nothing on this item
                // in its own words.
                var h = cell.GetComponentInChildren<UIInputHandler>();
                h.OnPointerEnter(new PointerEventData(EventSystem.current));
                _game.Tick(10);
                string tip = string.Join("\n", GameObject.Find("LanlaNia_Tooltip").transform.Find("tip").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
                h.OnPointerExit(new PointerEventData(EventSystem.current));
                _game.Tick(2);
                Assert.Contains("Keen", tip);
                Assert.Contains("+5% critical chance", tip);
                Assert.Contains("No effect", tip);
                Assert.Contains("Weapon", tip);

                // With the override off its own skin is back and frames the cell, and the plug-in's
                // cell shows its frame sprite instead of a ring.
                Plugin.OverridePovRarity.Value = false;
                Reapply(_game);
                _game.Tick(3);
                Assert.True(SkinPatched());
                frame = cell.m_button.transform.Find(InventorySlotFrame.Name);
                Assert.True(frame.gameObject.activeSelf);
                Assert.Equal("PT_Slot_rare", frame.GetComponent<Image>().sprite.name);
                Image pov = cell.GetComponentsInChildren<Image>().First(i => i.transform.name == "povframe" || i.transform.parent.name == "povframe");
                Assert.True(pov.enabled);
                Assert.Same(frame.GetComponent<Image>().sprite, pov.sprite);
            }
            finally
            {
                Plugin.OverridePovRarity.Value = true;
                Reapply(_game);
                axe.m_customData.Remove(Rarity.Key);
                axe.m_customData.Remove(ItemTooltip.AffixKey + "0");
                axe.m_customData.Remove(ItemTooltip.AffixKey + "1");
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(20);
            }
        }
    }
}
