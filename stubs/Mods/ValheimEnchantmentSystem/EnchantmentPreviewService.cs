// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentPreviewService (not
// the mod): the preview of the next attempt on an item from its level, the rules and the scrolls at
// hand; a blessed attempt is offered only while a blessed scroll is at hand.
using ItemDataManager;
using kg.ValheimEnchantmentSystem.Configs;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem
{
    public static class EnchantmentPreviewService
    {
        public static EnchantmentPreview GetPreview(ItemDrop.ItemData item, bool bless)
        {
            var p = new EnchantmentPreview();
            string prefab = EnchantmentDomainHelper.ResolveItemPrefabName(item);
            SyncedData.EnchantReqs reqs = SyncedData.GetReqs(prefab);
            p.CanSelect = item != null && reqs != null;
            if (!p.CanSelect) { p.BlockedMessage = "$enchantment_cannotbeenchanted"; return p; }

            int level = item.Data().Get<Enchantment_Core.Enchanted>()?.level ?? 0;
            p.IsMaxedOut = !SyncedData.IsLevelEnchantable(prefab, level, item.IsWeapon());
            Player player = Player.m_localPlayer;
            p.UseBlessedScroll = bless && EnchantmentMaterialService.CountAvailable(player, reqs.blessed_enchant_prefab.prefab) > 0;
            string scroll = (p.UseBlessedScroll ? reqs.blessed_enchant_prefab : reqs.enchant_prefab).prefab;
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(scroll) : null;
            p.HasRequirementDefinition = go != null;
            int have = EnchantmentMaterialService.CountAvailable(player, scroll);
            p.HasRequiredItems = have >= 1;
            if (go != null)
            {
                ItemDrop.ItemData s = go.GetComponent<ItemDrop>().m_itemData;
                p.RequirementIcon = s.GetIcon();
                p.RequirementStatusText = s.m_shared.m_name + " 1/" + have;
            }
            p.CanAttempt = !p.IsMaxedOut && p.HasRequirementDefinition && p.HasRequiredItems;
            if (p.IsMaxedOut) { p.BlockedMessage = "$enchantment_maxedout"; return p; }

            p.NextStatsTooltipText = "+" + (level + 1) + "\n$enchantment_damage +" + SyncedData.GetDamageBonus(level + 1) + "%";
            double chance = SyncedData.GetChance(level);
            p.AttemptSummary = new EnchantmentAttemptSummary
            {
                FinalChancePercent = chance,
                ChanceBreakdownText = "$enchantment_basechance " + chance + "%",
                FailureBreakdownText = p.UseBlessedScroll && SyncedData.BlessedScrollsPreventBreak.Value ? "$enchantment_fail_down" : "$enchantment_fail_broke",
            };
            return p;
        }
    }
}
