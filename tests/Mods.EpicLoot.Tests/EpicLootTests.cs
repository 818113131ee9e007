// Epic Loot jobs, with its stand-in loaded before the plug-in: rarity on cells, tooltips and table
// rows; locked cells kept out of its lists; its table fed from nearby chests; its enchanting window
// redrawn, its dialogs replaced; its store pages, ability bar, map toggles and welcome box redrawn;
// its table built with the hammer and used with the use key; its rings in the second ring slot; the
// set-effect block after Valheim Enchantment System's tooltip lines and before its own; its socket
// window in the chest view, a gem dragged into it kept on the item.
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using ItemDataManager;
using kg.ValheimEnchantmentSystem;
using LanlaNia;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Shares the "game" collection and fixture with the other test classes, so tests run one at a
    /// time and clean up in their finally blocks.
    /// </summary>
    [Collection("game")]
    public class EpicLootTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public EpicLootTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void MagicItemsShowTheirRarityColourAndNameOnCellsTooltipsAndTableRowsAndTheSettingStripsTheWord()
        {
            var axe = Own("AxeStone");
            // The rarity is set before GetRarityColor is read, so rare holds the colour that the
            // tooltip, the cell mark and the table rows must all use.
            Magic(axe, ItemRarity.Rare);
            Color rare = ItemDataExtensions.GetRarityColor(axe);
            string plain = Localization.instance.Localize(axe.m_shared.m_name);
            var table = Table();
            try
            {
                // Tips.ForItem builds the tooltip from the item alone. Its title must be "Rare"
                // followed by the localized name, in the rare colour.
                var tip = Tips.ForItem(axe);
                Assert.Equal("Rare " + plain, tip.Title);
                Assert.Equal(rare, tip.TitleColor);

                OpenInventory();
                // Finds the plug-in's own cell at the axe's grid position.
                var cell = LanlaNia.Patches.InventoryGuiPatches.View.CellSkin.Cells.First(c => c.X == axe.m_gridPos.x && c.Y == axe.m_gridPos.y);
                // The mark is the first active Image named rar or rarring. Only its RGB is
                // compared, so the mark's alpha plays no part.
                var mark = cell.Slot.Root.GetComponentsInChildren<UnityEngine.UI.Image>(false).First(i => i.name == "rar" || i.name == "rarring");
                Assert.Equal(Rgb(rare), Rgb(mark.color));
                CloseInventory();

                Use(table);
                // Tab 1 is the augment page, where the row must first read "Rare" with the name.
                PageTab(1);
                Assert.NotNull(Row("AugmentContent", "Rare " + plain));
                // With HideRarityNames on, after three frames the same page must hold a row with
                // the plain name alone.
                Plugin.HideRarityNames.Value = true;
                _g.Tick(3);
                Assert.NotNull(Row("AugmentContent", plain));
            }
            finally
            {
                Plugin.HideRarityNames.Value = false;
                Leave(table);
                Inv.RemoveItem(axe);
            }
        }

        [Fact]
        public void ItemsInLockedCellsStayOutOfTheEnchantLists()
        {
            var shield = Own("ShieldWood");
            var table = Table();
            try
            {
                OpenInventory();
                // Alt-clicking the cell toggles its lock. The shield must then be among
                // InventoryManagement's bound items and missing from page 0's list.
                Lock(shield.m_gridPos);
                CloseInventory();
                Assert.Contains(shield, InventoryManagement.GetBoundItems());
                Use(table);
                Assert.DoesNotContain(shield, Listed(0));
                // First throws unless the player already carries a stone axe. That unlocked axe
                // must stay listed, so only the locked cell is filtered out.
                Assert.Contains(Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axe_stone"), Listed(0));
            }
            finally
            {
                Leave(table);
                OpenInventory();
                // The same alt-click toggles the lock off again, so the cell is left unlocked for
                // later tests.
                Lock(shield.m_gridPos);
                CloseInventory();
                Inv.RemoveItem(shield);
            }
        }

        [Fact]
        public void TheEnchantingTableTakesFromNearbyChestsOnlyWhileItIsOpen()
        {
            var chest = Chest();
            // The chest, placed 1.5 units to the player's left, holds a stone axe and three coal.
            var axe = Own(chest.GetInventory(), "AxeStone");
            chest.GetInventory().AddItem("Coal", 3, 1, 0, 0L, "");
            var shield = Own("ShieldWood");
            var table = Table();
            try
            {
                Use(table);
                // While the table is open, the chest's axe is listed and enchanting takes its cost
                // from the chest: 3 coal minus 1 leaves 2.
                Assert.Contains(axe, Listed(0));
                Enchant(shield);
                Assert.True(shield.IsMagic());
                Assert.Equal(2, chest.GetInventory().CountItems("$item_coal"));
                // After the window is hidden, GetItems and Take are invoked by reflection.
                EnchantingTableUI.Hide();
                _g.Tick(3);
                // The mod asks its providers again, as its lists and costs do.
                Assert.DoesNotContain(axe, HarmonyLib.AccessTools.Method(typeof(InventoryManagement), "GetItems")
                    .Invoke(null, null) as System.Collections.Generic.List<ItemDrop.ItemData>);
                // Take must report 0 taken and the chest must still hold 2 coal, so the chest
                // feeds the mod only while the table is open.
                Assert.Equal(0, HarmonyLib.AccessTools.Method(typeof(InventoryManagement), "Take").Invoke(null, new object[] { "$item_coal", 1 }));
                Assert.Equal(2, chest.GetInventory().CountItems("$item_coal"));
            }
            finally
            {
                CloseDialogs();
                Leave(table);
                Inv.RemoveItem(shield);
                ZNetScene.instance.Destroy(chest.gameObject);
                _g.Tick();
            }
        }

        [Fact]
        public void ItsEnchantingTableIsBuiltWithTheHammerAndOpenedWithTheUseKey()
        {
            // The Spot is created with a using declaration, so it is disposed when the method
            // ends.
            using var s = new Spot(_g, 3000);
            ItemDrop.ItemData hammer = Inv.GetItem("$item_hammer");
            EnchantingTable built = null;
            try
            {
                s.Player.EquipItem(hammer);
                s.Tick(2);
                s.Press(KeyCode.Mouse1);
                // After the right mouse press, Ctrl+F and typing "enchanting" must leave exactly
                // one active, clickable entry whose name starts with p under the build menu's
                // content.
                s.Press(KeyCode.F, KeyCode.LeftControl);
                Input.Type("enchanting");
                s.Tick(3);
                Spot.Click(Spot.All(Spot.Find(Hud.instance.transform, "LanlaNia_BuildMenu")).Single(t => t.parent && t.parent.name == "content"
                    && t.name.StartsWith("p") && t.GetComponent<UIInputHandler>() && t.gameObject.activeInHierarchy));
                s.Tick(2);
                // The left mouse press places the selected piece.
                s.Press(KeyCode.Mouse0);
                // Single demands exactly one EnchantingTable that has a ZNetView, which is the one
                // the hammer placed.
                built = (EnchantingTable)Object.FindObjectsByType(typeof(EnchantingTable), FindObjectsSortMode.None).Single(t => ((EnchantingTable)t).GetComponent<ZNetView>());
                // The hammer is put away before E is pressed, and the new table must be the
                // player's hover object.
                s.Player.UnequipItem(hammer);
                s.Tick(2);
                Assert.Same(built.gameObject, s.Player.GetHoverObject());
                s.Press(KeyCode.E);
                Assert.True(EnchantingTableUI.IsVisible());
                // The window that opens must name the placed table as its SourceTable.
                Assert.Same(built, EnchantingTableUI.instance.SourceTable);
            }
            finally
            {
                s.Player.UnequipItem(hammer);
                EnchantingTableUI.Hide();
                // built is still null if the test failed before placement, so only a table that
                // was actually placed is destroyed.
                if (built) ZNetScene.instance.Destroy(built.gameObject);
            }
        }

        [Fact]
        public void TheEnchantingWindowIsRedrawnWithAPageATabAndItsCloseHidesIt()
        {
            var shield = Own("ShieldWood");
            var table = Table();
            try
            {
                Use(table);
                var ui = EnchantingTableUI.instance;
                // The plug-in's window LanlaNia_Table must be active while the mod's own Panel
                // stays in place with its alpha at 0.
                var ours = ui.transform.Find("LanlaNia_Table");
                Assert.True(ours && ours.gameObject.activeSelf);
                Assert.Equal(0f, ui.transform.Find("Panel").GetComponent<CanvasGroup>().alpha);
                // On opening, only the enchant page is active, and it already lists the shield.
                Assert.True(Page("EnchantContent").gameObject.activeSelf);
                Assert.False(Page("AugmentContent").gameObject.activeSelf);
                Assert.NotNull(Row("EnchantContent", Localization.instance.Localize(shield.m_shared.m_name)));

                PageTab(1);
                Assert.True(Page("AugmentContent").gameObject.activeSelf);

                // The close button in the plug-in's window must hide the mod's window and
                // deactivate LanlaNia_Table after twenty frames.
                ours.GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == "close").OnPointerClick(Left());
                _g.Tick(20);
                Assert.False(EnchantingTableUI.IsVisible());
                Assert.False(ours.gameObject.activeSelf);

                // Opened again, it shows its first tab's page alone.
                Use(table);
                Assert.True(Page("EnchantContent").gameObject.activeSelf);
                Assert.False(Page("AugmentContent").gameObject.activeSelf);
            }
            finally
            {
                Leave(table);
                Inv.RemoveItem(shield);
            }
        }

        [Fact]
        public void ItsSuccessAndAugmentDialogsAreReplacedByTheSuccessView()
        {
            // The two coal pay for the enchant and are removed in the finally.
            Inv.AddItem("Coal", 2, 1, 0, 0L, "");
            // Despite the variable name, the item is a wooden shield.
            var axe = Own("ShieldWood");
            var table = Table();
            var view = LanlaNia.Patches.InventoryGuiPatches.Success;
            try
            {
                Use(table);
                // Picks the rarity toggle at the index of ItemRarity.Epic, so the enchant gives an
                // Epic item.
                Page("EnchantContent").GetComponentsInChildren<UIInputHandler>(false)
                    .Where(h => h.name == "t" && h.transform.parent.name == "toggles").ElementAt((int)ItemRarity.Epic).OnPointerClick(Left());
                Enchant(axe);
                // The mod's success dialog still exists, but with its alpha at 0, while the
                // plug-in's success view is shown.
                var success = EnchantingTableUI.instance.GetComponentInChildren<EpicLoot.Crafting.CraftSuccessDialog>();
                Assert.True(view.Shown);
                // Its title in the colour of the rarity the enchant just gave.
                Assert.Equal(ItemRarity.Epic, axe.GetRarity());
                // Single requires exactly one active text reading the plug-in's Enchanted title.
                var title = Object.FindObjectsByType(typeof(TMP_Text), FindObjectsSortMode.None).Cast<TMP_Text>()
                    .Single(t => t.gameObject.activeInHierarchy && t.text == LanlaNia.Core.Loc.Enchanted);
                Assert.Equal(Rgb(ItemDataExtensions.GetRarityColor(axe)), Rgb(title.color));
                Assert.Equal(0f, success.GetComponent<CanvasGroup>().alpha);
                // Deactivating the mod's dialog must, after twenty frames, hide the plug-in's view
                // as well.
                success.gameObject.SetActive(false);
                _g.Tick(20);
                Assert.False(view.Shown);

                PageTab(1);
                Select("AugmentContent", axe);
                // Selecting the shield on the augment page and acting opens the mod's augment
                // choice dialog, hidden behind the plug-in's view.
                Act("AugmentContent");
                var augment = EnchantingTableUI.instance.GetComponentInChildren<EpicLoot.Crafting.AugmentChoiceDialog>();
                Assert.True(view.Shown);
                Assert.Equal(0f, augment.GetComponent<CanvasGroup>().alpha);
                // The index of the first active choice button, read as a rarity, is the rarity the
                // item must have after Keep.
                ItemRarity first = (ItemRarity)augment.EffectChoiceButtons.FindIndex(b => b.gameObject.activeSelf);
                // Keep, the footer of our view, answers through the dialog's first choice.
                Object.FindObjectsByType(typeof(UIInputHandler), FindObjectsSortMode.None).Cast<UIInputHandler>()
                    .First(h => h.name == "close" && h.gameObject.activeInHierarchy && h.transform.parent.parent.name == "enchanted").OnPointerClick(Left());
                _g.Tick(20);
                Assert.Equal(first, axe.GetRarity());
                // Its augment list shows the new rarity, and so does our row.
                Assert.NotNull(Row("AugmentContent", Localization.instance.Localize(ItemDataExtensions.GetDisplayName(axe))));
                // Unity's bool conversion of the dialog is false here, so it has been destroyed
                // and no longer merely hidden.
                Assert.False(augment);
                Assert.False(view.Shown);
            }
            finally
            {
                CloseDialogs();
                Leave(table);
                Inv.RemoveItem(axe);
                Inv.RemoveItem("$item_coal", Inv.CountItems("$item_coal"));
            }
        }

        [Fact]
        public void TheSetEffectBlockFollowsTheEnchantLevelAndPrecedesTheMagicEffects()
        {
            // The leather chest item with a two-piece set and its status effect exists only in
            // memory and is never added to the inventory.
            var set = ScriptableObject.CreateInstance<StatusEffect>();
            set.m_name = "$se_leather";
            set.m_tooltip = "$se_leather_tooltip";
            var it = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_armor_leather_chest", m_itemType = ItemDrop.ItemData.ItemType.Chest, m_setName = "leather", m_setSize = 2, m_setStatusEffect = set,
            } };
            Magic(it, ItemRarity.Epic);
            // Saving enchantment level 2 into the item's data gives the tooltip its
            // "$enchantment_level: +2" line.
            var level = it.Data().GetOrCreate<Enchantment_Core.Enchanted>("");
            level.level = 2;
            level.Save();
            string tip = it.GetTooltip();
            // Each block is found with an ordinal search. The assert needs all four present and in
            // the order level, set heading, set tooltip, magic effects, and prints the whole
            // tooltip when it fails.
            int ves = tip.IndexOf("\n\n$enchantment_level: +2", System.StringComparison.Ordinal);
            int head = tip.IndexOf("\n\n$item_seteffect", System.StringComparison.Ordinal);
            int own = tip.IndexOf("\n$se_leather_tooltip", System.StringComparison.Ordinal);
            int magic = tip.IndexOf("$mod_epicloot_magiceffects", System.StringComparison.Ordinal);
            Assert.True(ves >= 0 && head > ves && own > head && magic > own, tip);
        }

        [Fact]
        public void ItsSocketWindowShowsInTheChestViewAGemDraggedInIsSavedOnTheItemAndGridCellsGetNoMagicBackground()
        {
            var shield = Own("ShieldWood");
            var gem = Own("TrinketBronze");
            Magic(shield, ItemRarity.Rare);
            // The shield is made Rare with "2" under SocketsKey before its socket window opens.
            shield.m_customData[EpicLoot.ShardStones.SocketsUI.SocketsKey] = "2";
            try
            {
                // Opening the sockets must show the plug-in's chest view, titled "Sockets:" with
                // the shield's name.
                EpicLoot.ShardStones.SocketsUI.Open(shield);
                _g.Tick(5);
                var chest = LanlaNia.Patches.InventoryGuiPatches.Chest;
                Assert.True(chest.Shown);
                string title = "Sockets: " + Localization.instance.Localize(shield.m_shared.m_name);
                Assert.Contains(chest.Panel.GetComponentsInChildren<TMP_Text>(false), t => t.text == title);
                var cell = Cell(Gui.m_playerGrid, shield.m_gridPos);
                // The shield's player-grid cell must carry no child named API.MagicBackgroundName.
                Assert.Null(cell.transform.Find(API.MagicBackgroundName));

                // A press on the gem's cell picks it up, and a press on container cell (1, 0)
                // drops it there, two frames apart.
                Cell(Gui.m_playerGrid, gem.m_gridPos).GetComponent<UIInputHandler>().OnPointerDown(Left());
                _g.Tick(2);
                Cell(Gui.ContainerGrid, new Vector2i(1, 0)).GetComponent<UIInputHandler>().OnPointerDown(Left());
                _g.Tick(2);
                Assert.False(Inv.ContainsItem(gem));
                CloseInventory();
                // Once the inventory closes, the gem's prefab name must be stored under GemsKey on
                // the shield.
                Assert.Equal("TrinketBronze", shield.m_customData[EpicLoot.ShardStones.SocketsUI.GemsKey]);
            }
            finally
            {
                CloseInventory();
                Inv.RemoveItem(shield);
                Inv.RemoveItem(gem);
            }
        }

        [Fact]
        public void ASecondRingSlotTakesItsRings()
        {
            var a = Own("SilverRing");
            var b = Own("SilverRing");
            try
            {
                Assert.True(_p.EquipItem(a));
                Assert.True(_p.EquipItem(b));
                _g.Tick(3);
                Assert.True(a.m_equipped && b.m_equipped);
                // Both grid positions are sorted by x before comparing, so the test accepts either
                // ring in either ring slot.
                Assert.Equal(new[] { Slots.SlotCell(Inv, Slots.Ring1), Slots.SlotCell(Inv, Slots.Ring2) }.OrderBy(c => c.x).ToArray(),
                    new[] { a.m_gridPos, b.m_gridPos }.OrderBy(c => c.x).ToArray());
            }
            finally
            {
                _p.UnequipItem(a);
                _p.UnequipItem(b);
                Inv.RemoveItem(a);
                Inv.RemoveItem(b);
                _g.Tick();
            }
        }

        [Fact]
        public void ItsAbilityBarIsHiddenAndDrawnInOurHud()
        {
            var shield = Own("ShieldWood");
            Magic(shield, ItemRarity.Epic);
            // The shield carries "90" under AbilityKey, and the slot's Seconds must read 90 once
            // the ability is used.
            shield.m_customData[EpicLoot.Abilities.AbilityBar.AbilityKey] = "90";
            try
            {
                Assert.True(_p.EquipItem(shield));
                // Seventy frames let the HUD pick up the equipped item's ability.
                _g.Tick(70);
                var slot = LanlaNia.Mods.Abilities.Slots[0];
                Assert.True(slot.On);
                Assert.Equal("Z", slot.Key);
                // Before use, slot 0 must be on, bound to Z, with Seconds at 0.
                Assert.Equal(0, slot.Seconds);
                var bar = Hud.instance.m_rootObject.GetComponentInChildren<EpicLoot.Abilities.AbilityBar>(true);
                Assert.Equal(0f, bar.GetComponent<CanvasGroup>().alpha);
                _g.Press(KeyCode.Z);
                Assert.Equal(90, LanlaNia.Mods.Abilities.Slots[0].Seconds);
                // Right after Z is pressed, Left must be above 0.95.
                Assert.True(LanlaNia.Mods.Abilities.Slots[0].Left > 0.95f);
            }
            finally
            {
                _p.UnequipItem(shield);
                Inv.RemoveItem(shield);
                _g.Tick();
            }
        }

        [Fact]
        public void ItsMapBountyAndTreasureTogglesAreRebuilt()
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            _g.Tick(2);
            // Opening the large map builds the toggles, and the log since the start must hold no
            // build-failure line.
            Assert.DoesNotContain(_g.LogSince(0), l => l.Contains("EpicLoot map: building its toggles failed"));
            Assert.True(LanlaNia.Mods.EpicMap.Enabled);
            var bounty = LanlaNia.Mods.EpicMap.Toggle(0);
            var treasure = LanlaNia.Mods.EpicMap.Toggle(1);
            Assert.Equal("Bounties", bounty.transform.parent.Find("Label").GetComponent<TMP_Text>().text);
            Assert.Equal("Treasure maps", treasure.transform.parent.Find("Label").GetComponent<TMP_Text>().text);
            // BountiesShown is a static property of MinimapController, read by reflection.
            var shown = HarmonyLib.AccessTools.Property(typeof(EpicLoot.Adventure.MinimapController), "BountiesShown");
            Assert.True((bool)shown.GetValue(null));
            // Turning the bounty toggle off must clear BountiesShown. It is turned back on, and
            // the map set small, to leave the state as found.
            bounty.isOn = false;
            Assert.False((bool)shown.GetValue(null));
            bounty.isOn = true;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            _g.Tick(2);
        }

        [Fact]
        public void ItsWelcomeBoxIsSkinnedOnTheMainMenu()
        {
            try
            {
                // Logging out leads to the main menu. Thirty frames let the welcome box appear,
                // and the finally enters the world again.
                Game.instance.Logout();
                _g.Tick(30);
                var box = FejdStartup.instance.transform.Find("WelcomeMessage");
                Assert.True(box && box.gameObject.activeSelf);
                Assert.NotNull(box.Find("LanlaNia_skin"));
                Assert.Equal(LanlaNia.Core.Palette.Gold, box.Find("Title").GetComponent<UnityEngine.UI.Text>().color);
            }
            finally { _g.EnterWorld(); _g.Tick(2); }
        }

        [Fact]
        public void ItsMerchantAndTemperPagesInTheStoreAreRedrawn()
        {
            // The player stands at the world's trader.
            var trader = (Trader)Object.FindObjectsByType(typeof(Trader), FindObjectsSortMode.None).Single();
            Vector3 home = _p.transform.position;
            // The player is moved two units along world forward from the trader so Interact can
            // reach it.
            _p.transform.position = trader.transform.position + Vector3.forward * 2f;
            int coins = Inv.CountItems("$item_coins");
            // All coins are taken away and their count is kept for the finally, so the wares start
            // out of reach.
            Inv.RemoveItem("$item_coins", coins);
            string rareAxe = "Rare " + Localization.instance.Localize("$item_axe_stone");
            ItemDrop.ItemData bought = null;
            try
            {
                trader.Interact(_p, false, false);
                _g.Tick(20);
                Transform store = StoreGui.instance.transform, merchant = store.Find("LanlaNia_Merchant"), mp = store.Find("MerchantPanel");
                Assert.True(merchant.gameObject.activeSelf);
                Assert.All(Enumerable.Range(0, mp.childCount).Select(mp.GetChild), c => Assert.Equal(0f, c.GetComponent<CanvasGroup>().alpha));
                // With no coins its wares are out of reach, and our rows say so; with coins they are not.
                TMP_Text name = merchant.GetComponentsInChildren<TMP_Text>(false).First(t => t.name == "n" && t.text == rareAxe);
                // Without coins the rare axe's name is in a colour other than Parchment, and it
                // turns Parchment five frames after 200 coins are added.
                Assert.NotEqual(LanlaNia.Core.Palette.Parchment, name.color);
                Inv.AddItem("Coins", 200, 1, 0, 0L, "");
                _g.Tick(5);
                Assert.Equal(LanlaNia.Core.Palette.Parchment, name.color);
                var row = name.transform.parent;
                // Clicking the row selects the axe, and main buys it.
                row.GetComponent<UIInputHandler>().OnPointerClick(Left());
                _g.Tick(3);
                merchant.GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == "main").OnPointerClick(Left());
                _g.Tick(3);
                bought = Inv.GetAllItems().Single(i => i.IsMagic() && i.m_shared.m_name == "$item_axe_stone");
                Assert.Equal(ItemRarity.Rare, bought.GetRarity());
                // The purchase costs 100 coins: 200 goes down to 100.
                Assert.Equal(100, Inv.CountItems("$item_coins"));
                // Its success dialog gave way to our card.
                var card = merchant.Find("result");
                Assert.True(card && card.gameObject.activeSelf);
                Assert.Contains(card.GetComponentsInChildren<TMP_Text>(false), t => t.name == "n" && t.text.Contains(rareAxe));
                // A gamepad hands the trader back to its own panel.
                _g.Press(KeyCode.JoystickButton8);
                _g.Tick(10);
                Assert.All(Enumerable.Range(0, mp.childCount).Select(mp.GetChild), c => Assert.Equal(1f, c.GetComponent<CanvasGroup>().alpha));
                _g.Press(KeyCode.RightShift);
                StoreGui.instance.Hide();
                _g.Tick(10);

                // With the third argument true, Interact opens the temper page. It must show the
                // plug-in's temper view with the rare axe and leave the merchant view inactive.
                trader.Interact(_p, false, true);
                _g.Tick(20);
                Transform temper = store.Find("LanlaNia_Temper"), tp = store.Find("TemperPanel");
                Assert.False(merchant.gameObject.activeSelf);
                Assert.True(temper.gameObject.activeSelf);
                Assert.All(Enumerable.Range(0, tp.childCount).Select(tp.GetChild), c => Assert.Equal(0f, c.GetComponent<CanvasGroup>().alpha));
                Assert.Contains(temper.GetComponentsInChildren<TMP_Text>(false), t => t.text == rareAxe);
            }
            finally
            {
                _g.Press(KeyCode.RightShift);
                StoreGui.instance.Hide();
                _g.Tick(10);
                // The finally moves the player back and restores the coin count taken earlier.
                _p.transform.position = home;
                if (bought != null) Inv.RemoveItem(bought);
                Inv.RemoveItem("$item_coins", Inv.CountItems("$item_coins"));
                Inv.AddItem("Coins", coins, 1, 0, 0L, "");
            }
        }

        // ---- helpers

        ItemDrop.ItemData Own(string prefab) => Own(Inv, prefab);

        static ItemDrop.ItemData Own(Inventory inv, string prefab)
        {
            // The prefab's item data is cloned, so the added item is its own object.
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            // The test fails at once if the inventory cannot take the item.
            Assert.True(inv.AddItem(it));
            return it;
        }

        // A magic item as the mod saves one: its rarity in the item's custom data.
        static void Magic(ItemDrop.ItemData it, ItemRarity r) => it.m_customData[ItemDataExtensions.RarityKey] = r.ToString();

        /// <summary>
        /// Drops alpha so only RGB values are compared.
        /// </summary>
        static Vector3 Rgb(Color c) => new Vector3(c.r, c.g, c.b);

        EnchantingTable Table()
        {
            // The table is a bare GameObject with an EnchantingTable and no ZNetView, placed 1.5
            // units to the player's right.
            var go = new GameObject("piece_enchantingtable");
            go.transform.position = _p.transform.position + new Vector3(1.5f, 0f, 0f);
            return go.AddComponent<EnchantingTable>();
        }

        Container Chest()
        {
            // The chest is cloned from the wood chest prefab 1.5 units to the left. One frame runs
            // before its Container is read.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), _p.transform.position + new Vector3(-1.5f, 0f, 0f), Quaternion.identity);
            _g.Tick();
            return go.GetComponent<Container>();
        }

        void Use(EnchantingTable t)
        {
            // Interact must succeed, and after ten frames the mod's window must be visible.
            Assert.True(t.Interact(_p, false, false));
            _g.Tick(10);
            Assert.True(EnchantingTableUI.IsVisible());
        }

        void Leave(EnchantingTable t)
        {
            // Twenty frames after hiding the window and destroying the table, later tests start
            // with the window gone.
            EnchantingTableUI.Hide();
            Object.Destroy(t.gameObject);
            _g.Tick(20);
        }

        // The original tab handler's tab, as our rail hands a click on to it.
        void PageTab(int i)
        {
            // Switches the mod's tab handler directly to tab i, as the plug-in's tab rail does on
            // a click.
            EnchantingTableUI.instance.TabHandler.SetActiveTab(i, false, true);
            _g.Tick(5);
        }

        /// <summary>
        /// Pages sit under LanlaNia_Table/win/content, named by the mod's page key.
        /// </summary>
        static Transform Page(string key) => EnchantingTableUI.instance.transform.Find("LanlaNia_Table/win/content/" + key);

        // Our row showing this name on the page, null when there is none.
        static Transform Row(string page, string name) =>
            Page(page).GetComponentsInChildren<UIInputHandler>(false).Where(h => h.name == "row")
                .FirstOrDefault(h => h.GetComponentsInChildren<TMP_Text>(false).Any(t => t.text == name))?.transform;

        // The items the mod lists on a page of its window.
        static System.Collections.Generic.List<ItemDrop.ItemData> Listed(int page) =>
            EnchantingTableUI.instance.TabHandler.m_tabs[page].m_page.GetComponent<EnchantingTableUIPanelBase>().AvailableItems.ListContainer
                .GetComponentsInChildren<MultiSelectItemListElement>(false).Select(e => HarmonyLib.Traverse.Create(e).Method("GetItem").GetValue<ItemDrop.ItemData>()).ToList();

        void Select(string page, ItemDrop.ItemData it)
        {
            // The row is looked up by the item's localized display name, which includes its rarity
            // once magic.
            var row = Row(page, Localization.instance.Localize(ItemDataExtensions.GetDisplayName(it)));
            Assert.NotNull(row);
            row.GetComponent<UIInputHandler>().OnPointerClick(Left());
            _g.Tick(2);
        }

        // Our action button on the page, then the spin-up of the mod's own.
        void Act(string page)
        {
            Page(page).GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == "act").OnPointerClick(Left());
            // Sixty frames let the mod's own action run through before results are read.
            _g.Tick(60);
        }

        void Enchant(ItemDrop.ItemData it)
        {
            Select("EnchantContent", it);
            Act("EnchantContent");
        }

        void CloseDialogs()
        {
            // Any success or augment dialogs left behind are destroyed so they cannot carry over
            // into later tests.
            foreach (var d in Object.FindObjectsByType(typeof(EpicLoot.Crafting.CraftSuccessDialog), FindObjectsSortMode.None)) Object.Destroy(((Component)d).gameObject);
            foreach (var d in Object.FindObjectsByType(typeof(EpicLoot.Crafting.AugmentChoiceDialog), FindObjectsSortMode.None)) Object.Destroy(((Component)d).gameObject);
            _g.Tick(2);
        }

        void OpenInventory()
        {
            // Tab is pressed only while the inventory is hidden, because the key toggles it.
            if (!InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
            _g.Tick(3);
            Assert.True(InventoryGui.IsVisible());
        }

        void CloseInventory() { if (InventoryGui.IsVisible()) _g.Press(KeyCode.Escape); _g.Tick(3); }

        // Alt and a click on the cell, as the player locks or unlocks it.
        void Lock(Vector2i cell)
        {
            // Alt is held only around the single press, so it cannot leak into later input.
            Input.Press(KeyCode.LeftAlt);
            Cell(Gui.m_playerGrid, cell).GetComponent<UIInputHandler>().OnPointerDown(Left());
            Input.Release(KeyCode.LeftAlt);
            _g.Tick();
        }

        /// <summary>
        /// Inactive cells are searched too, and First throws if no cell has that position.
        /// </summary>
        static InventoryElement Cell(InventoryGrid grid, Vector2i p) =>
            grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y);

        static PointerEventData Left() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
    }
}
