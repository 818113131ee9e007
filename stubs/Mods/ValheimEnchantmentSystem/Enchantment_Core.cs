// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Enchantment_Core (not the mod):
// the enchant level of an item (Enchanted, kept in the item's data) and one attempt to raise it; the
// level's line added to the item's tooltip.
using HarmonyLib;
using ItemDataManager;
using kg.ValheimEnchantmentSystem.Configs;

namespace kg.ValheimEnchantmentSystem
{
    public static class Enchantment_Core
    {
        public class Enchanted : ItemData
        {
            public int level;

            public override void Load() => int.TryParse(Value, out level);

            public override void Save()
            {
                Value = level.ToString();
                base.Save();
            }

            // Spends one scroll (the blessed one when asked) and rolls the level's chance: a success
            // raises the level; a failure lowers it by one when a blessed scroll may prevent the break,
            // otherwise the item breaks. The result's side effects are applied by EnchantmentSideEffects.
            public EnchantmentResult Enchant(Player player, bool bless, bool preventBreak)
            {
                string prefab = EnchantmentDomainHelper.ResolveItemPrefabName(Item);
                var result = new EnchantmentResult { Item = Item, PlayerName = player ? player.GetPlayerName() : "", Prefab = prefab, PrevLevel = level, Level = level };
                SyncedData.EnchantReqs reqs = SyncedData.GetReqs(prefab);
                if (reqs == null) { result.Message = "$enchantment_cannotbeenchanted"; return result; }
                if (!SyncedData.IsLevelEnchantable(prefab, level, Item.IsWeapon())) { result.Message = "$enchantment_maxedout"; return result; }
                SyncedData.SingleReq scroll = bless ? reqs.blessed_enchant_prefab : reqs.enchant_prefab;
                if (!EnchantmentMaterialService.TryConsumeOne(player, scroll.prefab)) { result.Message = "$enchantment_noscroll"; return result; }

                result.Attempted = true;
                if (UnityEngine.Random.Range(0f, 100f) < SyncedData.GetChance(level))
                {
                    level++;
                    result.Success = true;
                    result.Type = 0;
                    result.Message = "$enchantment_success";
                }
                else if (bless && preventBreak)
                {
                    if (level > 0) level--;
                    result.Type = 1;
                    result.Message = "$enchantment_fail_down";
                }
                else
                {
                    result.Destroyed = true;
                    result.Type = 2;
                    result.Message = "$enchantment_fail_broke";
                }
                result.Level = level;
                Save();
                return result;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        static class LevelTooltip
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                int level = item != null ? item.Data().Get<Enchanted>()?.level ?? 0 : 0;
                if (level > 0) __result += "\n\n$enchantment_level: +" + level;
            }
        }
    }
}
