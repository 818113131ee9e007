// Stand-in for Adventure Backpacks' items (not the mod): its two backpacks, shoulder items made once
// and added to the game's item and network prefab lists as those wake.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AdventureBackpacks.Items
{
    public static class BackpackItems
    {
        static GameObject _root;
        static readonly List<GameObject> Items = new List<GameObject>();

        internal static void Init()
        {
            if (_root) return;
            _root = new GameObject("AB_Prefabs");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
            Make("BackpackMeadows", "$item_ab_backpack_meadows");
            Make("BackpackIron", "$item_ab_backpack_iron");
        }

        static void Make(string name, string token)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = token;
            s.m_description = token + "_description";
            s.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            s.m_maxStackSize = 1;
            s.m_weight = 4f;
            s.m_equipDuration = 0f;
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
