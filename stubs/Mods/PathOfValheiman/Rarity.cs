// Stand-in for Path of Valheiman's PassiveTree.Rarity (not the mod): its item rarities. All holds one
// style a kind (its id, the key of its title, its name and rail colours); an item's rolled rarity is its
// id in the item's data under "pt.rarity", and some prefabs always have one (fixedByPrefab, read by Fixed).
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class Rarity
    {
        public const string Key = "pt.rarity";

        public enum Kind { Common, Magic, Rare, Epic, Legendary }

        public sealed class Style
        {
            public string Id;
            public string Title;
            public Color Name;
            public Color Rail;
            public Kind Kind;
        }

        public static readonly Style[] All =
        {
            new Style { Id = "common", Title = "rarity.common", Name = Color.white, Rail = new Color(0.5f, 0.5f, 0.5f), Kind = Kind.Common },
            new Style { Id = "magic", Title = "rarity.magic", Name = new Color(0.4f, 0.6f, 1f), Rail = new Color(0.25f, 0.45f, 0.95f), Kind = Kind.Magic },
            new Style { Id = "rare", Title = "rarity.rare", Name = new Color(1f, 0.9f, 0.3f), Rail = new Color(0.95f, 0.8f, 0.2f), Kind = Kind.Rare },
            new Style { Id = "epic", Title = "rarity.epic", Name = new Color(0.75f, 0.4f, 1f), Rail = new Color(0.6f, 0.3f, 0.9f), Kind = Kind.Epic },
            new Style { Id = "legendary", Title = "rarity.legendary", Name = new Color(1f, 0.55f, 0.1f), Rail = new Color(0.95f, 0.45f, 0.05f), Kind = Kind.Legendary },
        };

        // Prefab name to the rarity it always has.
        public static readonly Dictionary<string, Kind> fixedByPrefab = new Dictionary<string, Kind>
        {
            { "CryptKey", Kind.Rare },
        };

        public static bool Fixed(ItemDrop.ItemData item, out Kind kind)
        {
            kind = Kind.Common;
            GameObject prefab = item?.m_dropPrefab;
            return prefab != null && fixedByPrefab.TryGetValue(prefab.name, out kind) && kind != Kind.Common;
        }

        // The item's style: its rolled rarity, else its prefab's, else none.
        internal static Style Of(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            string id = item.m_customData != null && item.m_customData.TryGetValue(Key, out string v) ? v : null;
            if (id == null && Fixed(item, out Kind kind)) return All[(int)kind];
            foreach (Style s in All) if (s.Id == id && s.Kind != Kind.Common) return s;
            return null;
        }
    }
}
