// Stand-in for Path of Valheiman's PassiveTree.UI.UiKit (not the mod): its sprites. InventorySlot is
// the slot frame of a rarity (blank art, named after the rarity), made once an id and look.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class UiKit
    {
        private static readonly Dictionary<string, Sprite> Slots = new Dictionary<string, Sprite>();

        public static Sprite InventorySlot(string rarityId, bool selected)
        {
            string key = "PT_Slot_" + rarityId + (selected ? "_on" : "");
            if (Slots.TryGetValue(key, out Sprite s)) return s;
            s = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(8f, 8f, 8f, 8f));
            s.name = key;
            return Slots[key] = s;
        }
    }
}
