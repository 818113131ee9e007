// AzuCraftyBoxes: the crafting panel counts what it can pull from the chests in its range, the
// plug-in's own chest crafting stays off while it is loaded, and Valheim Enchantment System's scrolls
// are not counted from chests a second time.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Tests in the shared "game" collection never run in parallel; Dispose runs after each test to
    /// undo its setup.
    /// </summary>
    [Collection("game")]
    public class CraftyBoxesTests : IDisposable
    {
        readonly GameFixture _g;
        readonly Player _p;
        readonly Vector3 _home;
        /// <summary>
        /// Every object spawned here is kept in this list, and Dispose destroys the ones that still
        /// exist.
        /// </summary>
        readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// This is the player's wood at the start; it is all moved into the chest and given back to
        /// the bags in Dispose.
        /// </summary>
        readonly int _wood;
        readonly Container _chest;

        // A workbench 2 m ahead and a chest 8 m behind holding the player's wood.
        public CraftyBoxesTests(GameFixture g)
        {
            _g = g; _p = g.EnterWorld();
            _home = _p.transform.position;
            // The player is moved to x = 500 before anything is spawned, since Spawn places pieces
            // relative to the current position; _home is used to move the player back.
            _p.transform.position = new Vector3(500f, 0f, 0f);
            Spawn("piece_workbench", 2f);
            _chest = Spawn("piece_chest_wood", -8f).GetComponent<Container>();
            // The two frames come after the spawns, before the chest's inventory is used.
            g.Tick(2);
            _wood = _p.GetInventory().CountItems("$item_wood");
            // ToList takes a copy of the wood stacks first, because moving them changes the
            // inventory that is being enumerated.
            foreach (var w in _p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList())
                _chest.GetInventory().MoveItemToThis(_p.GetInventory(), w);
        }

        public void Dispose()
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            foreach (GameObject go in _made) if (go) ZNetScene.instance.Destroy(go);
            // The wood comes back as one stack set to cell (0,1), wherever it lay before.
            _p.GetInventory().AddItem("Wood", _wood, 1, 0, 0L, "").m_gridPos = new Vector2i(0, 1);
            _p.transform.position = _home;
            _g.Tick(5);
        }

        GameObject Spawn(string prefab, float z)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), _p.transform.position + new Vector3(0f, 0f, z), Quaternion.identity);
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// This walks the tree depth first, yielding the transform and then each of its
        /// descendants, inactive ones included.
        /// </summary>
        static IEnumerable<Transform> All(Transform t) { yield return t; for (int i = 0; i < t.childCount; i++) foreach (var c in All(t.GetChild(i))) yield return c; }
        /// <summary>
        /// This returns the first active transform whose name starts with the prefix and whose "n"
        /// child's text contains the given text; it throws if there is none.
        /// </summary>
        static Transform Active(string prefix, string text) => All(InventoryGui.instance.transform)
            .First(t => t.name.StartsWith(prefix) && t.gameObject.activeInHierarchy && t.Find("n") is Transform n && n.GetComponent<TMP_Text>().text.Contains(text));
        /// <summary>
        /// The chip's "name" text must match the item exactly; ?. lets a "name" child without a
        /// text component be skipped.
        /// </summary>
        static Transform Chip(string item) => All(InventoryGui.instance.transform)
            .First(t => t.name.StartsWith("chip") && t.gameObject.activeInHierarchy && t.Find("name") is Transform n && n.GetComponent<TMP_Text>()?.text == item);

        [Fact]
        public void TheCraftingPanelCountsWhatItCanPullFromTheChestsInItsRange()
        {
            // E opens the crafting panel, with the workbench 2 m ahead of the player.
            _g.Press(KeyCode.E);
            _g.Tick(2);
            Assert.True(InventoryGui.IsVisible());
            ExecuteEvents.Execute<IPointerClickHandler>(Active("row", "Wood shield").gameObject, new PointerEventData(EventSystem.current), (h, d) => h.OnPointerClick((PointerEventData)d));
            _g.Tick(2);
            Transform wood = Chip("Wood");
            // The bags hold no wood at this point, so a "have" equal to the starting count can
            // only come from the chest 8 m behind, and the chest marker must be on.
            Assert.Equal("have " + _wood, wood.Find("have").GetComponent<TMP_Text>().text);
            Assert.True(wood.Find("chest").GetComponent<Image>().enabled);
            // The plug-in's ExcludedItems entry is reached through the BepInEx chainloader and
            // reset to empty in finally.
            var excluded = BepInEx.Bootstrap.Chainloader.PluginInfos["Azumatt.AzuCraftyBoxes"].Instance.Config[new BepInEx.Configuration.ConfigDefinition("General", "ExcludedItems")];
            excluded.BoxedValue = "Wood";
            try
            {
                for (int i = 0; i < 11; i++) Frames.Tick(1f);     // past its ten seconds of pull answers
                // With wood excluded and none in the bags, the count drops to 0.
                Assert.Equal("have 0", Chip("Wood").Find("have").GetComponent<TMP_Text>().text);
            }
            finally { excluded.BoxedValue = ""; }
        }

        [Fact]
        public void ThePluginsOwnChestCraftingStaysOff()
        {
            // _made[0] is the workbench, because it was the first object spawned.
            _p.SetCraftingStation(_made[0].GetComponent<CraftingStation>());
            _g.Tick();
            Assert.True(LanlaNia.Plugin.FromChests.Value);
            // The plug-in's own setting is on, yet both policy flags are off, so a recipe whose
            // wood lies only in the chest is not met.
            Assert.False(LanlaNia.Net.Policy.FromChests || LanlaNia.Net.Policy.BuildFromChests);
            Assert.False(_p.HaveRequirements(ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_ShieldWood"), false, 1));
        }

        [Fact]
        public void ValheimEnchantmentSystemsChestScrollCountingIsSkipped()
        {
            string scroll = kg.ValheimEnchantmentSystem.Items_Structures.ScrollRegistry.Scroll;
            // Two of the mod's scrolls go into the chest, and the chest really holds them.
            _chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(scroll), 2);
            _g.Tick();
            Assert.Equal(2, _chest.GetInventory().CountItems("$ves_scroll"));
            // Even so, the mod's own count for the player finds 0.
            Assert.Equal(0, kg.ValheimEnchantmentSystem.EnchantmentMaterialService.CountAvailable(_p, scroll));
        }
    }
}
