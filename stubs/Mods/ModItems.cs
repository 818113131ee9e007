// Shared by the mod stand-ins that bring items of their own (linked into each such project; no mod's
// own type): it makes a mod's items once, as templates under an inactive object, and adds them to the
// game's item and network prefab lists as those wake.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

static class ModItems
{
    static GameObject _root;
    static readonly List<GameObject> Items = new List<GameObject>();

    internal static bool Made => _root;

    // An item of one kind whose drop prefab is itself, with a blank icon.
    internal static ItemDrop Make(string name, string token, ItemDrop.ItemData.ItemType type, float weight)
    {
        if (!_root)
        {
            _root = new GameObject("ModPrefabs");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
        }
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = token;
        s.m_description = token + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = 1;
        s.m_weight = weight;
        s.m_equipDuration = 0f;
        s.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
        drop.m_itemData.m_dropPrefab = go;
        Items.Add(go);
        return drop;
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
