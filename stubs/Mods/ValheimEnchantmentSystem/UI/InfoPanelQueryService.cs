// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.InfoPanelQueryService (not
// the mod): the guide's entries of a page from its rules: the scrolls each enchantable item takes, the
// bonus of each level, the chance of each level; those whose words hold the search.
using System;
using System.Collections.Generic;
using kg.ValheimEnchantmentSystem.Configs;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.UI
{
    public static class InfoPanelQueryService
    {
        public static List<InfoPanelEntryModel> GetEntries(InfoPanelCategory category, string search)
        {
            var all = new List<InfoPanelEntryModel>();
            if (!ObjectDB.instance) return all;
            if (category == InfoPanelCategory.Requirements)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    SyncedData.EnchantReqs reqs = go ? SyncedData.GetReqs(go.name) : null;
                    if (reqs == null) continue;
                    ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
                    var e = new InfoPanelEntryModel { BodyText = item.m_shared.m_name };
                    e.Icons.Add(Icon(item, true));
                    foreach (SyncedData.SingleReq r in new[] { reqs.enchant_prefab, reqs.blessed_enchant_prefab })
                    {
                        GameObject s = ObjectDB.instance.GetItemPrefab(r.prefab);
                        if (s) e.Icons.Add(Icon(s.GetComponent<ItemDrop>().m_itemData, false));
                    }
                    all.Add(e);
                }
            }
            else
            {
                for (int level = 0; level < SyncedData.MaxLevel; level++)
                    all.Add(category == InfoPanelCategory.Stats
                        ? new InfoPanelEntryModel { BodyText = "+" + (level + 1) + ": $enchantment_damage +" + SyncedData.GetDamageBonus(level + 1) + "%" }
                        : new InfoPanelEntryModel { BodyText = "+" + level + " → +" + (level + 1) + ": " + SyncedData.GetChance(level) + "%", StartExpanded = level == 0 });
            }
            if (string.IsNullOrEmpty(search)) return all;
            return all.FindAll(e => Localization.instance.Localize(e.BodyText).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static InfoPanelIconModel Icon(ItemDrop.ItemData item, bool highlight)
            => new InfoPanelIconModel { Icon = item.GetIcon(), TooltipTopic = item.m_shared.m_name, TooltipText = item.m_shared.m_description, Highlight = highlight };
    }
}
