// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentDomainHelper (not
// the mod): the prefab name behind an item.
namespace kg.ValheimEnchantmentSystem
{
    public static class EnchantmentDomainHelper
    {
        public static string ResolveItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab) return item.m_dropPrefab.name;
            if (ObjectDB.instance)
                foreach (UnityEngine.GameObject go in ObjectDB.instance.m_items)
                    if (go && go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == item.m_shared.m_name) return go.name;
            return null;
        }
    }
}
