// Stand-in for BetterArchery's item (not the mod): its quiver, a utility item whose drop prefab
// carries a CustomSlotItem of the "quiver" slot, made once and added to the game's item and network
// prefab lists as those wake.
using Common;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    static class QuiverItem
    {
        static GameObject _prefab;

        internal static void Init()
        {
            if (_prefab) return;
            var root = new GameObject("BA_Prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            _prefab = new GameObject("BA_Quiver");
            _prefab.transform.SetParent(root.transform, false);
            _prefab.AddComponent<ZNetView>();
            _prefab.AddComponent<CustomSlotItem>().m_slotName = "quiver";
            ItemDrop drop = _prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "$item_quiver";
            s.m_description = "$item_quiver_description";
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_maxStackSize = 1;
            s.m_weight = 1f;
            s.m_equipDuration = 0f;
            s.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = _prefab;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddToObjectDB
        {
            static void Prefix(ObjectDB __instance) { if (!__instance.m_items.Contains(_prefab)) __instance.m_items.Add(_prefab); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class AddToZNetScene
        {
            static void Prefix(ZNetScene __instance) { if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab); }
        }
    }
}
