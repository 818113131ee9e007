// BetterArchery loaded with its quiver on: the plug-in keeps two quiver rows at the bottom of the
// inventory in place of the mod's own row patches, finds the quiver by its slot name, spills the
// rows when no quiver is worn, tells of the ammo in use and writes the mod's keys on the cells.
using System.Linq;
using HarmonyLib;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Runs one at a time with the other classes of the "game" collection and shares one
    /// GameFixture with them, so each test puts back what it changes.
    /// </summary>
    [Collection("game")]
    public class BetterArcheryTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();

        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts from the player
        /// EnterWorld returns, after two ticks.
        /// </summary>
        public BetterArcheryTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // The mod's quiver, from the game's item list.
        ItemDrop.ItemData Quiver() => Inv.AddItem("BA_Quiver", 1, 1, 0, 0L, "");

        [Fact]
        public void TwoQuiverRowsAreThePlugInsAndTheModsRowPatchesAreStripped()
        {
            // With 4 + 5 + 2 = 11 rows, the mod's QuiverRowIndex must be 10, the last row.
            Assert.Equal(4 + 5 + 2, Inv.GetHeight());
            Assert.Equal(Inv.GetHeight() - 1, global::BetterArchery.BetterArchery.QuiverRowIndex);
            // None of these methods may carry a prefix, postfix or finalizer from an assembly
            // whose name starts with BetterArchery.
            var rows = new[]
            {
                AccessTools.Method(typeof(Player), "SetInventorySize"), AccessTools.Method(typeof(Inventory), "FindEmptySlot"),
                AccessTools.Method(typeof(Inventory), "HaveEmptySlot"), AccessTools.Method(typeof(InventoryGrid), "UpdateGui", new[] { typeof(Player), typeof(ItemDrop.ItemData) }),
                AccessTools.Method(typeof(Player), "CreateTombStone"), AccessTools.Method(typeof(TombStone), "OnTakeAllSuccess"),
            };
            foreach (var m in rows)
                Assert.DoesNotContain(Owners(m), o => o.StartsWith("BetterArchery"));
            Assert.Contains(Owners(AccessTools.Method(typeof(Humanoid), "EquipItem")), o => o.StartsWith("BetterArchery"));   // its slots stay
        }

        /// <summary>
        /// Gives the assembly name of every prefix, postfix and finalizer on m. A method that was
        /// never patched gives null info and so an empty array, which passes DoesNotContain.
        /// </summary>
        static string[] Owners(System.Reflection.MethodBase m)
        {
            var info = Harmony.GetPatchInfo(m);
            return info == null ? new string[0] : info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Select(p => p.PatchMethod.DeclaringType.Assembly.GetName().Name).ToArray();
        }

        [Fact]
        public void TheQuiverIsWornInItsCellAndTheAmmoAndTheModsKeysAreShown()
        {
            var quiver = Quiver();
            // First throws if the player holds no wood arrows, so the fixture's player must carry
            // some.
            var arrows = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_arrow_wood");
            try
            {
                _p.EquipItem(quiver);
                // Twenty ticks pass before the cell is checked, so the quiver may reach it over
                // several frames.
                _g.Tick(20);
                Assert.Equal(Slots.SlotCell(Inv, Slots.Quiver), quiver.m_gridPos);
                _p.EquipItem(arrows);
                _g.Tick(2);
                // Once the arrows are equipped, the message log must hold a line containing the
                // plug-in's ArrowsNow text.
                Assert.Contains(MessageHud.instance.GetLog(), l => l.Contains(LanlaNia.Core.Loc.ArrowsNow));
                _g.Press(KeyCode.Tab);
                _g.Tick(5);
                // LeftAlt+Z is the caption of the mod's first key while it is bound to Z, which is
                // how the rebinding test leaves it. The true argument makes inactive captions
                // count too.
                Assert.Contains("LeftAlt+Z", InventoryGui.instance.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text));
            }
            finally
            {
                // Tab toggles the inventory, so it is pressed only when the window is still open.
                if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
                _p.UnequipItem(arrows);
                _p.UnequipItem(quiver);
                Inv.RemoveItem(quiver);
                _g.Tick(5);
            }
        }

        [Fact]
        public void RebindingAQuiverKeyChangesItsCaptionInTheInventory()
        {
            var quiver = Quiver();
            var slot1 = global::BetterArchery.BetterArchery.KeyCodes[0];
            try
            {
                _p.EquipItem(quiver);
                _g.Press(KeyCode.Tab);
                _g.Tick(5);
                Assert.Contains("LeftAlt+Z", InventoryGui.instance.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text));
                slot1.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.V);   // rebound in the mod's settings
                _g.Tick(5);
                // This takes one snapshot, so both asserts check the same captions.
                var texts = InventoryGui.instance.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).ToArray();
                Assert.Contains("LeftAlt+V", texts);
                Assert.DoesNotContain("LeftAlt+Z", texts);
            }
            finally
            {
                // Z is put back before the window closes, so later tests find the caption
                // LeftAlt+Z again.
                slot1.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Z);
                if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
                _p.UnequipItem(quiver);
                Inv.RemoveItem(quiver);
                _g.Tick(5);
            }
        }

        [Fact]
        public void TheQuiverRowsSpillIntoTheBagWhenNoQuiverIsWorn()
        {
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            // Puts the wood straight into the last row, a quiver row, and tells Slots of the
            // change. After 150 ticks it must sit below MainRows and still be in the inventory.
            wood.m_gridPos = new Vector2i(0, Inv.GetHeight() - 1);
            Slots.Changed(Inv);
            _g.Tick(150);
            Assert.True(wood.m_gridPos.y < Slots.MainRows(Inv));
            Assert.Contains(wood, Inv.GetAllItems());
        }
    }
}
