// Magic Supremacy loaded: its tome is worn in the second belt slot, and its Inspiration is drawn by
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

        ItemDrop.ItemData Tome()
        {
            var it = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_ms_tome_inspiration", m_itemType = ItemDrop.ItemData.ItemType.Utility, m_maxStackSize = 1, m_weight = 1f, m_equipDuration = 0f } };
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            it.m_shared.m_icons = it.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            Assert.True(Inv.AddItem(it));
            return it;
        }

        [Fact]
        public void ATomeIsWornInTheSecondBeltSlot()
        {
            Assert.True(LanlaNia.Core.Supported.All.Find(a => a.Name == "Magic Supremacy").Installed);
            var tome = Tome();
            try
            {
                _p.UseItem(null, tome, true);
                _g.Tick(2);
                Assert.True(tome.m_equipped);
                Assert.Equal(new Vector2i(Slots.Belt2X, Slots.QuickRow(Inv)), tome.m_gridPos);
            }
            finally { _p.UnequipItem(tome); Inv.RemoveItem(tome); _g.Tick(2); }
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
