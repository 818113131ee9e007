// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentMaterialService (not
// the mod): how many of a scroll (by prefab name) the player carries, and spending one.
namespace kg.ValheimEnchantmentSystem
{
    public static class EnchantmentMaterialService
    {
        static string NameOf(string prefab)
        {
            UnityEngine.GameObject go = ObjectDB.instance && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
        }

        public static int CountAvailable(Player player, string prefab)
        {
            string name = NameOf(prefab);
            return player && name != null ? player.GetInventory().CountItems(name) : 0;
        }

        public static bool TryConsumeOne(Player player, string prefab)
        {
            string name = NameOf(prefab);
            if (!player || name == null || player.GetInventory().CountItems(name) < 1) return false;
            player.GetInventory().RemoveItem(name, 1);
            return true;
        }
    }
}
