// A place of its own in the world for one test (shared by the plug-in's tests and the mod test
// projects that link it).
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    // A place of its own in the world for one test: the player stands there; what the test spawns,
    // the items dropped around it and the player's material counts are put back afterwards.
    sealed class Spot : IDisposable
    {
        readonly GameFixture _game;
        readonly Vector3 _home;
        readonly List<GameObject> _made = new List<GameObject>();
        readonly Dictionary<string, int> _had;
        readonly int _errors;
        public readonly Player Player;
        public readonly Vector3 At;

        public Spot(GameFixture game, float x)
        {
            _game = game;
            Player = game.EnterWorld();
            _home = Player.transform.position;
            At = new Vector3(x, 0, 0);
            Player.transform.position = At;
            _had = Counts();
            _errors = game.Errors.ToString().Length;
        }

        Dictionary<string, int> Counts() => Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab)
            .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        public T Spawn<T>(string prefab, float x, float z) where T : Component
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At + new Vector3(x, 0, z), Quaternion.identity);
            _made.Add(go);
            return go.GetComponent<T>();
        }

        public void Tick(int n = 1) => _game.Tick(n);
        public void Press(KeyCode key, params KeyCode[] mods) { _game.Press(key, mods); Tick(2); }

        public void Dispose()
        {
            CraftQueue.Clear();
            CraftQueue.Paused = false;
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            foreach (GameObject go in _made) if (go) ZNetScene.instance.Destroy(go);
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType(typeof(ItemDrop), FindObjectsSortMode.None).Cast<ItemDrop>().ToList())
                if (d && d.GetComponent<ZNetView>()?.GetZDO() != null && Vector3.Distance(d.transform.position, At) < 40f) ZNetScene.instance.Destroy(d.gameObject);
            Inventory inv = Player.GetInventory();
            var now = Counts();
            foreach (string name in _had.Keys.Union(now.Keys))
            {
                int diff = _had.GetValueOrDefault(name) - now.GetValueOrDefault(name);
                string shared = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                if (diff < 0) inv.RemoveItem(shared, -diff);
                for (; diff > 0; diff -= 50) inv.AddItem(name, Math.Min(diff, 50), 1, 0, 0, "");
            }
            Player.transform.position = _home;
            Tick(40);   // lets key gates and grace times run out
            Assert.DoesNotContain("Exception", _game.Errors.ToString().Substring(_errors));
        }

        public static IEnumerable<Transform> All(Transform t)
        {
            yield return t;
            for (int i = 0; i < t.childCount; i++) foreach (Transform c in All(t.GetChild(i))) yield return c;
        }

        static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

        // The first object under root whose path ends with the given names.
        public static Transform Find(Transform root, string path) => All(root).FirstOrDefault(t => Path(t).EndsWith("/" + path));

        // A left button press on an object, as the event system hands it to its handlers.
        public static void Down(Component c) => ExecuteEvents.Execute<IPointerDownHandler>(c.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, (h, d) => h.OnPointerDown((PointerEventData)d));

        // The texts shown under an object, one a line.
        public static string Text(Transform root) => string.Join("\n", root.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text));

        // A click (left unless told), as the event system hands it to the object's handlers.
        public static void Click(Component c, PointerEventData.InputButton button = PointerEventData.InputButton.Left) => ExecuteEvents.Execute<IPointerClickHandler>(c.gameObject,
            new PointerEventData(EventSystem.current) { button = button }, (h, d) => h.OnPointerClick((PointerEventData)d));
    }
}
