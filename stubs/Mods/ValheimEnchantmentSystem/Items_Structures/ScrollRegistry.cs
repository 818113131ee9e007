// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Items_Structures.ScrollRegistry
// (not the mod): its two scroll items, made once and added to the game's item and network prefab lists
// as those wake; the plain scroll is the one that combines into a blessed one.
using HarmonyLib;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.Items_Structures
{
    public static class ScrollRegistry
    {
        public const string Scroll = "VES_EnchantScroll", Blessed = "VES_BlessedScroll";

        static GameObject _root, _scroll, _blessed;

        internal static void Init()
        {
            if (_root) return;
            _root = new GameObject("VES_Prefabs");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
            Sprite icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            _scroll = Make(Scroll, "$ves_scroll", icon);
            _blessed = Make(Blessed, "$ves_scroll_blessed", icon);
        }

        static GameObject Make(string name, string token, Sprite icon)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = token;
            s.m_description = token + "_description";
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = 50;
            s.m_weight = 0.1f;
            s.m_icons = new[] { icon };
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        public static bool IsUpgradeableScroll(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab && item.m_dropPrefab.name == Scroll;

        internal static GameObject BlessedPrefab => _blessed;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddToObjectDB
        {
            static void Prefix(ObjectDB __instance)
            {
                if (!__instance.m_items.Contains(_scroll)) __instance.m_items.Add(_scroll);
                if (!__instance.m_items.Contains(_blessed)) __instance.m_items.Add(_blessed);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class AddToZNetScene
        {
            static void Prefix(ZNetScene __instance)
            {
                if (!__instance.m_prefabs.Contains(_scroll)) __instance.m_prefabs.Add(_scroll);
                if (!__instance.m_prefabs.Contains(_blessed)) __instance.m_prefabs.Add(_blessed);
            }
        }
    }
}
