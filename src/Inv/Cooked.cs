using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Inv
{
    // Raw item -> what it becomes when cooked. A raw item's own food fields are
    // zero, so a raw fillet doesn't reveal its food stats; the item it cooks into
    // does. Pulled from each CookingStation's conversions, so modded recipes count
    // too. Built once per scene and served on every lookup.
    public static class Cooked
    {
        static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> Map = new Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>(64);
        static ZNetScene _scene;

        // The food a raw item becomes, or null when it doesn't cook into one.
        public static ItemDrop.ItemData.SharedData Of(ItemDrop.ItemData.SharedData raw)
        {
            // Items that are already consumable are never looked up, so Food returns them
            // unchanged.
            if (raw == null || raw.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return null;
            Ensure();
            ItemDrop.ItemData.SharedData v;
            return Map.TryGetValue(raw, out v) ? v : null;
        }

        // Whichever is food: a raw fillet's cooked form, or the item itself when it
        // already is one.
        public static ItemDrop.ItemData.SharedData Food(ItemDrop.ItemData.SharedData s)
        {
            return Of(s) ?? s;
        }

        static void Ensure()
        {
            ZNetScene scene = ZNetScene.instance;
            // Rebuilds only when the scene instance changes; a missing scene leaves the previous
            // map and its cached scene untouched.
            if (ReferenceEquals(scene, _scene) || !scene) return;
            _scene = scene;
            // Cleared before refilling so entries from the previous scene's prefabs don't survive.
            Map.Clear();

            List<GameObject> prefabs = scene.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                // A destroyed prefab compares equal to null under Unity's overloaded check, so it
                // is skipped.
                CookingStation ck = prefabs[i] ? prefabs[i].GetComponent<CookingStation>() : null;
                if (ck == null || ck.m_conversion == null) continue;
                for (int j = 0; j < ck.m_conversion.Count; j++)
                {
                    CookingStation.ItemConversion c = ck.m_conversion[j];
                    if (c == null || !c.m_from || !c.m_to) continue;
                    ItemDrop.ItemData.SharedData to = c.m_to.m_itemData.m_shared;
                    if (to.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                    // Drops consumables with no health, stamina or eitr, e.g. 0 + 0 + 0 is
                    // skipped.
                    if (to.m_food + to.m_foodStamina + to.m_foodEitr <= 0f) continue;
                    // When several stations convert the same raw item, the last one scanned wins.
                    Map[c.m_from.m_itemData.m_shared] = to;
                }
            }
        }
    }
}
