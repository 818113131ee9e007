// What the tests of these mods share to drive the game stand-in as the player would: the inventory
// opened and closed with its keys, cells and named buttons clicked, the plug-in's tooltip and crafting
// rows read, items of their own put into the bags.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    static class Drive
    {
        static InventoryGui Gui => InventoryGui.instance;

        public static void Open(GameFixture g)
        {
            if (!InventoryGui.IsVisible()) g.Press(KeyCode.Tab);
            g.Tick(3);
            Assert.True(InventoryGui.IsVisible());
        }

        public static void Close(GameFixture g) { if (InventoryGui.IsVisible()) g.Press(KeyCode.Escape); g.Tick(3); }

        // Test setup: an item of its own in that cell.
        public static ItemDrop.ItemData Own(Inventory inv, string prefab, int n, int x, int y)
        {
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            Assert.True(inv.AddItem(it, new Vector2i(x, y)));
            return it;
        }

        public static GameObject Spawn(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        public static GameObject Cell(InventoryGrid grid, Vector2i p) =>
            grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y).gameObject;

        public static void Click(InventoryGrid grid, Vector2i p, bool right = false) =>
            Cell(grid, p).GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current)
            { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });

        // A left click on an object's handler.
        public static void ClickOn(Component c) =>
            c.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        // A left click on the first active object of that name under root.
        public static void ClickNamed(Transform root, string name) =>
            ClickOn(root.GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == name));

        // The plug-in's tooltip after hovering a cell.
        public static Transform Hover(GameFixture g, InventoryGrid grid, Vector2i p)
        {
            Cell(grid, p).GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
            g.Tick(10);
            return GameObject.Find("LanlaNia_Tooltip").transform.Find("tip");
        }

        // The crafting panel's shown rows, by their names.
        public static List<Transform> Rows() => Spot.All(Gui.transform)
            .Where(t => t.name.StartsWith("row") && t.gameObject.activeInHierarchy && t.Find("n") && t.Find("n").gameObject.activeSelf).ToList();

        public static List<string> RowNames() => Rows().Select(t => t.Find("n").GetComponent<TMP_Text>().text).ToList();

        // Presses the use key at a station beside the player, which opens its crafting.
        public static GameObject AtBench(GameFixture g, Player p)
        {
            GameObject bench = Spawn("piece_workbench", p.transform.position + new Vector3(0f, 0f, 2f));
            g.Tick(2);
            g.Press(KeyCode.E);
            g.Tick(3);
            Assert.True(InventoryGui.IsVisible());
            return bench;
        }
    }
}
