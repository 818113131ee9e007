// What the tests here share: a chest placed beside the player, the inventory opened and closed as
// the player does, keys bound, and a cell clicked.
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    static class World
    {
        public static Container Place(GameFixture g, Player p, float dist = 1.5f)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + new Vector3(dist, 0f, 0f), Quaternion.identity);
            g.Tick();
            return go.GetComponent<Container>();
        }

        public static void Remove(GameFixture g, Container c) { ZNetScene.instance.Destroy(c.gameObject); g.Tick(); }

        public static void Open(GameFixture g, Player p, Container c = null)
        {
            if (c) c.Interact(p, false, false);
            else if (!InventoryGui.IsVisible()) g.Press(KeyCode.Tab);
            g.Tick(3);
            Assert.True(InventoryGui.IsVisible());
        }

        public static void Close(GameFixture g) { if (InventoryGui.IsVisible()) g.Press(KeyCode.Escape); g.Tick(3); }

        public static void Bind(ConfigEntry<KeyboardShortcut> e, KeyCode k) => e.Value = new KeyboardShortcut(k);
        public static void Unbind(ConfigEntry<KeyboardShortcut> e) => e.Value = (KeyboardShortcut)e.DefaultValue;

        // A stack of its own in that cell.
        public static ItemDrop.ItemData Own(Inventory inv, string prefab, int n, int x, int y)
        {
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            Assert.True(inv.AddItem(it, new Vector2i(x, y)));
            return it;
        }

        public static void Click(InventoryGrid grid, Vector2i p) =>
            grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y)
                .GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        // A click with Alt held, which locks or unlocks the cell.
        public static void AltClick(InventoryGrid grid, Vector2i p)
        {
            Input.Press(KeyCode.LeftAlt);
            Click(grid, p);
            Input.Release(KeyCode.LeftAlt);
        }

        // A left click on the first active object of that name under root.
        public static void ClickNamed(Transform root, string name) =>
            root.GetComponentsInChildren<UIInputHandler>(false).First(h => h.name == name).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }
}
