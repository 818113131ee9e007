// Stand-in for Jewelcrafting's Jewelcrafting.GemStones (not the mod): the sockets of gear (gem names
// kept in the item's custom data; gear has one socket until it holds more) and its parts of the
// inventory window: a Socket tab beside the crafting tabs that lists the gear in the bags, the selected
// piece's socket icons and a button that opens its sockets as a container of gems, one a socket, shown in
// the game's container grid, and a button there that fuses two different gems of one tier into a gem of the next tier.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jewelcrafting
{
    public static class GemStones
    {
        const string Key = "Jewelcrafting.Sockets";

        internal static bool Socketable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared.m_maxStackSize > 1) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
                default:
                    return false;
            }
        }

        // The gem names in an item's sockets, "" for an empty one.
        internal static List<string> SocketsOf(ItemDrop.ItemData item)
        {
            if (!Socketable(item)) return new List<string>();
            return item.m_customData.TryGetValue(Key, out string s) ? s.Split(',').ToList() : new List<string> { "" };
        }

        static void Save(ItemDrop.ItemData item, Inventory sockets)
        {
            var gems = new List<string>();
            for (int x = 0; x < sockets.GetWidth(); x++) gems.Add(sockets.GetItemAt(x, 0)?.m_shared.m_name ?? "");
            item.m_customData[Key] = string.Join(",", gems);
        }

        static GameObject PrefabOf(string gem) =>
            GemStoneSetup.GemInfos.TryGetValue(gem, out GemStoneSetup.GemInfo info) ? ObjectDB.instance.GetItemPrefab(info.Prefab) : null;

        static Button NewButton(Transform parent, string name, string label, UnityEngine.Events.UnityAction click)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>();
            Button b = go.AddComponent<Button>();
            b.onClick.AddListener(click);
            var text = new GameObject("Text");
            text.transform.SetParent(go.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(label);
            return b;
        }

        static RectTransform RecipeList(InventoryGui gui) => Traverse.Create(gui).Field<RectTransform>("m_recipeListRoot").Value;

        static System.Collections.IList Available(InventoryGui gui) => Traverse.Create(gui).Field("m_availableRecipes").GetValue<System.Collections.IList>();

        static ItemDrop.ItemData SelectedItem(InventoryGui gui) => Traverse.Create(gui).Field("m_selectedRecipe").Property("ItemData").GetValue<ItemDrop.ItemData>();

        static readonly Type Pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");

        // The Socket tab: shown at a crafting station; selected while its button is not interactable.
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class AddSocketAddingTab
        {
            internal static Transform tab;

            static void Postfix(InventoryGui __instance)
            {
                InventoryGui gui = __instance;
                tab = NewButton(gui.m_tabCraft.transform.parent, "JC_SocketTab", "$jc_socket_tab", () =>
                {
                    tab.GetComponent<Button>().interactable = false;
                    gui.m_tabCraft.interactable = true;
                    gui.m_tabUpgrade.interactable = true;
                    Traverse.Create(gui).Method("UpdateCraftingPanel", false).GetValue();
                }).transform;
                tab.gameObject.SetActive(false);
            }

            internal static bool Selected => tab && tab.gameObject.activeSelf && !tab.GetComponent<Button>().interactable;
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class ShowSocketTab
        {
            static void Postfix()
            {
                Transform tab = AddSocketAddingTab.tab;
                if (!tab) return;
                bool at = Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation();
                if (tab.gameObject.activeSelf != at) tab.gameObject.SetActive(at);
                if (!at) tab.GetComponent<Button>().interactable = true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
        static class LeaveOnCraft
        {
            static void Prefix() { if (AddSocketAddingTab.tab) AddSocketAddingTab.tab.GetComponent<Button>().interactable = true; }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
        static class LeaveOnUpgrade
        {
            static void Prefix() { if (AddSocketAddingTab.tab) AddSocketAddingTab.tab.GetComponent<Button>().interactable = true; }
        }

        // With the Socket tab selected the recipe list is the socketable gear in the bags.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"), HarmonyPriority(Priority.Low)]
        static class AddItemsToRecipeList
        {
            static bool Prefix(InventoryGui __instance)
            {
                if (!AddSocketAddingTab.Selected || !Player.m_localPlayer) return true;
                System.Collections.IList list = Available(__instance);
                foreach (object pair in list)
                {
                    GameObject element = Traverse.Create(pair).Property("InterfaceElement").GetValue<GameObject>();
                    if (element) UnityEngine.Object.Destroy(element);
                }
                list.Clear();
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                {
                    Recipe recipe = Socketable(item) ? ObjectDB.instance.GetRecipe(item) : null;
                    if (!recipe) continue;
                    int index = list.Count;
                    Button row = NewButton(RecipeList(__instance), "RecipeElement", Localization.instance.Localize(item.m_shared.m_name),
                        () => Traverse.Create(__instance).Method("SetRecipe", index, false).GetValue());
                    list.Add(Activator.CreateInstance(Pair, recipe, item, row.gameObject, true));
                }
                return false;
            }
        }

        // The selected piece's sockets as icons, and the button that opens them.
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class AddSocketIcons
        {
            internal const int Max = 5;
            internal static GameObject[] socketIcons;
            internal static Button socketingButton;

            static void Postfix(InventoryGui __instance)
            {
                InventoryGui gui = __instance;
                var root = new GameObject("JC_Sockets");
                root.transform.SetParent(gui.m_crafting, false);
                socketIcons = new GameObject[Max];
                for (int i = 0; i < Max; i++)
                {
                    socketIcons[i] = new GameObject("socket" + i);
                    socketIcons[i].transform.SetParent(root.transform, false);
                    socketIcons[i].AddComponent<Image>();
                    socketIcons[i].SetActive(false);
                }
                socketingButton = NewButton(root.transform, "JC_SocketButton", "$jc_socket_open", () => OpenFakeSocketsContainer.Open(gui, SelectedItem(gui)));
                socketingButton.gameObject.SetActive(false);
            }

            internal static void Show(ItemDrop.ItemData item)
            {
                List<string> gems = AddSocketAddingTab.Selected ? SocketsOf(item) : new List<string>();
                for (int i = 0; i < Max; i++)
                {
                    bool on = i < gems.Count;
                    if (socketIcons[i].activeSelf != on) socketIcons[i].SetActive(on);
                    GameObject gem = on ? PrefabOf(gems[i]) : null;
                    socketIcons[i].GetComponent<Image>().sprite = gem ? gem.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
                }
                if (socketingButton.gameObject.activeSelf != gems.Count > 0) socketingButton.gameObject.SetActive(gems.Count > 0);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        static class ShowSocketIcons
        {
            static void Postfix(InventoryGui __instance) { if (AddSocketIcons.socketIcons != null) AddSocketIcons.Show(SelectedItem(__instance)); }
        }

        // The sockets of the opened piece, as an inventory of gems, and the piece.
        static class AddFakeSocketsContainer
        {
            internal static Inventory openInventory;
            internal static SocketEquipment openEquipment;
        }

        internal class SocketEquipment
        {
            public ItemDrop.ItemData ItemData { get; }
            public SocketEquipment(ItemDrop.ItemData item) { ItemData = item; }
        }

        // Opens a piece's sockets; false when it did, as a prefix that takes over.
        static class OpenFakeSocketsContainer
        {
            internal static bool Open(InventoryGui gui, ItemDrop.ItemData item)
            {
                List<string> gems = SocketsOf(item);
                if (gems.Count == 0) return true;
                var inv = new Inventory("$jc_socket_container", null, gems.Count, 1);
                for (int x = 0; x < gems.Count; x++)
                {
                    GameObject gem = PrefabOf(gems[x]);
                    if (!gem) continue;
                    ItemDrop.ItemData it = gem.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_dropPrefab = gem;
                    it.m_stack = 1;
                    inv.AddItem(it, new Vector2i(x, 0));
                }
                inv.m_onChanged = () => Save(item, inv);
                AddFakeSocketsContainer.openInventory = inv;
                AddFakeSocketsContainer.openEquipment = new SocketEquipment(item);
                FuseButton.Button.gameObject.SetActive(true);
                return false;
            }
        }

        // While a piece's sockets are open, the game's container grid shows them, as it shows an open chest.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class ShowFakeSocketsContainer
        {
            static void Postfix(InventoryGui __instance, ItemDrop.ItemData ___m_dragItem)
            {
                Inventory inv = AddFakeSocketsContainer.openInventory;
                if (inv == null || !InventoryGui.IsVisible()) return;
                __instance.m_container.gameObject.SetActive(true);
                __instance.ContainerGrid.UpdateInventory(inv, null, ___m_dragItem);
            }
        }

        // A socket holds one gem: of a stack moved onto an empty socket one gem goes in, the rest stays
        // where it was; a socket that holds a gem takes no more.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        static class OneGemASocket
        {
            static void Prefix(Inventory __instance, ref int amount, int x, int y)
            {
                if (__instance == AddFakeSocketsContainer.openInventory) amount = Math.Min(amount, __instance.GetItemAt(x, y) == null ? 1 : 0);
            }
        }

        // Closing the container window puts the gems into the piece and closes its sockets.
        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        static class CloseFakeSocketsContainer
        {
            internal static void Prefix(InventoryGui __instance)
            {
                Inventory inv = AddFakeSocketsContainer.openInventory;
                SocketEquipment eq = AddFakeSocketsContainer.openEquipment;
                if (inv == null || eq == null) return;
                Save(eq.ItemData, inv);
                AddFakeSocketsContainer.openInventory = null;
                AddFakeSocketsContainer.openEquipment = null;
                FuseButton.Button.gameObject.SetActive(false);
            }
        }

        // Two different gems of one tier, the first two in the sockets, become one gem of the next
        // tier of the first one's kind, where there is one.
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class FuseButton
        {
            internal static Button Button;

            static void Postfix(InventoryGui __instance)
            {
                Button = NewButton(__instance.m_container, "JC_Fuse", "$jc_fuse", Fuse);
                Button.gameObject.SetActive(false);
            }

            static void Fuse()
            {
                Inventory inv = AddFakeSocketsContainer.openInventory;
                List<ItemDrop.ItemData> items = inv?.GetAllItems();
                if (items == null || items.Count < 2) return;
                ItemDrop.ItemData a = items[0], b = items[1];
                if (a.m_shared.m_name == b.m_shared.m_name
                    || !GemStoneSetup.GemInfos.TryGetValue(a.m_shared.m_name, out GemStoneSetup.GemInfo ia)
                    || !GemStoneSetup.GemInfos.TryGetValue(b.m_shared.m_name, out GemStoneSetup.GemInfo ib) || ia.Tier != ib.Tier) return;
                string kind = ia.Prefab.Substring(0, ia.Prefab.LastIndexOf('_') + 1);
                GameObject next = ObjectDB.instance.GetItemPrefab(kind + (ia.Tier + 1));
                if (!next) return;
                Vector2i at = a.m_gridPos;
                inv.RemoveItem(a);
                inv.RemoveItem(b);
                ItemDrop.ItemData fused = next.GetComponent<ItemDrop>().m_itemData.Clone();
                fused.m_dropPrefab = next;
                fused.m_stack = 1;
                inv.AddItem(fused, at);
            }
        }
    }
}
