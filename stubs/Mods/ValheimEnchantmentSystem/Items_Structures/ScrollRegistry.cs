// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Items_Structures.ScrollRegistry
// (not the mod): its two scroll items, made once through the shared ModItems, which adds them to the
// game's item and network prefab lists as those wake; the plain scroll is the one that combines into
// a blessed one.
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.Items_Structures
{
    public static class ScrollRegistry
    {
        public const string Scroll = "VES_EnchantScroll", Blessed = "VES_BlessedScroll";

        static GameObject _blessed;

        internal static void Init()
        {
            if (ModItems.Made) return;
            Make(Scroll, "$ves_scroll");
            _blessed = Make(Blessed, "$ves_scroll_blessed");
        }

        static GameObject Make(string name, string token)
        {
            ItemDrop drop = ModItems.Make(name, token, ItemDrop.ItemData.ItemType.Material, 0.1f);
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            return drop.gameObject;
        }

        public static bool IsUpgradeableScroll(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab && item.m_dropPrefab.name == Scroll;

        internal static GameObject BlessedPrefab => _blessed;
    }
}
