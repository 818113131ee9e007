// Magic Supremacy loaded: its tome is worn in the second belt slot beside a belt, and its Inspiration is drawn by
// the plug-in's HUD while the mod's own panel is hidden.
using System.Linq;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class MagicSupremacyTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();

        public MagicSupremacyTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // The mod's tome, from the console's spawn as the player gets one ("p" picks it up).
        ItemDrop.ItemData Tome()
        {
            bool was = Terminal.m_cheat;
            if (!was) global::Console.instance.RunLine("devcommands");
            global::Console.instance.RunLine("spawn MS_Tome_Inspiration 1 1 0.5 p");
            if (!was) global::Console.instance.RunLine("devcommands");
            return Inv.GetAllItems().Last(i => i.m_shared.m_name == "$item_ms_tome_inspiration");
        }

        [Fact]
        public void ATomeIsWornInTheSecondBeltSlotBesideTheBelt()
        {
            Assert.True(LanlaNia.Core.Supported.All.Find(a => a.Name == "Magic Supremacy").Installed);
            var belt = Inv.AddItem("BeltStrength", 1, 1, 0, 0L, "");
            var tome = Tome();
            try
            {
                _p.UseItem(null, belt, true);
                _p.UseItem(null, tome, true);
                _g.Tick(2);
                Assert.True(_p.IsItemEquiped(tome) && _p.IsItemEquiped(belt));     // the tome keeps the belt on
                Assert.Equal(new Vector2i(Slots.Belt2X, Slots.QuickRow(Inv)), tome.m_gridPos);
                Vector2i at = Slots.SlotCell(Inv, Slots.Belt);
                Assert.Equal(at, belt.m_gridPos);
                Assert.Same(tome, Slots.PartnerOf(Inv, at.x, at.y));
            }
            finally { _p.UnequipItem(tome); _p.UnequipItem(belt); Inv.RemoveItem(tome); Inv.RemoveItem(belt); _g.Tick(2); }
        }

        [Fact]
        public void ItsInspirationIsDrawnByThePlugInAndItsOwnPanelHidden()
        {
            var tome = Tome();
            try
            {
                _p.UseItem(null, tome, true);
                _g.Tick(200);                                          // 60 a second, 120 a point: one point
                var gauges = Object.FindObjectsByType(typeof(RectTransform), FindObjectsSortMode.None).Cast<RectTransform>()
                    .Where(t => t.name == "inspiration" && t.gameObject.activeInHierarchy);
                Assert.Contains("1/3", gauges.SelectMany(t => t.GetComponentsInChildren<TextMeshProUGUI>()).Select(t => t.text));
                var native = Hud.instance.m_rootObject.transform.Find("Magic_Supremacy_InspirationSystemUI").GetComponent<CanvasGroup>();
                Assert.Equal(0f, native.alpha);
                Assert.False(native.blocksRaycasts);
            }
            finally { _p.UnequipItem(tome); Inv.RemoveItem(tome); _g.Tick(2); }
        }
    }
}
