// Stand-in for Jewelcrafting's Jewelcrafting.GemStoneSetup (not the mod): its items, made once and
// added to the game's item and network prefab lists as those wake: gems of two colours in tier 1 and
// a red one in tier 2 (GemInfos, by item name), a necklace and a ring.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Jewelcrafting
{
    public static class GemStoneSetup
    {
        public class GemInfo
        {
            public int Tier;
            public Color Color;
            public string Prefab;
        }

        public static readonly Dictionary<string, GemInfo> GemInfos = new Dictionary<string, GemInfo>();

        static GameObject _root;
        static readonly List<GameObject> Items = new List<GameObject>();

        internal static void Init()
        {
            if (_root) return;
            _root = new GameObject("JC_Prefabs");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
            Gem("JC_Red_Gem_1", "$jc_gem_red", 1, new Color(0.9f, 0.2f, 0.2f));
            Gem("JC_Blue_Gem_1", "$jc_gem_blue", 1, new Color(0.2f, 0.4f, 0.9f));
            Gem("JC_Red_Gem_2", "$jc_gem_red_perfect", 2, new Color(1f, 0.1f, 0.3f));
            Make("JC_Necklace_Red", "$jc_necklace_red", ItemDrop.ItemData.ItemType.Utility, 1);
            Make("JC_Ring_Blue", "$jc_ring_blue", ItemDrop.ItemData.ItemType.Utility, 1);
        }

        static void Gem(string prefab, string token, int tier, Color color)
        {
            Make(prefab, token, ItemDrop.ItemData.ItemType.Material, 10);
            GemInfos[token] = new GemInfo { Tier = tier, Color = color, Prefab = prefab };
        }

        static void Make(string name, string token, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = token;
            s.m_description = token + "_description";
            s.m_itemType = type;
            s.m_maxStackSize = stack;
            s.m_weight = 0.1f;
            s.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = go;
            Items.Add(go);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddToObjectDB
        {
            static void Prefix(ObjectDB __instance)
            {
                foreach (GameObject go in Items) if (!__instance.m_items.Contains(go)) __instance.m_items.Add(go);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class AddToZNetScene
        {
            static void Prefix(ZNetScene __instance)
            {
                foreach (GameObject go in Items) if (!__instance.m_prefabs.Contains(go)) __instance.m_prefabs.Add(go);
            }
        }
    }
}
