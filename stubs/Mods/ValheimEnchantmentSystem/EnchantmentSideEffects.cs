// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentSideEffects (not the
// mod): after an attempt, a broken item leaves the player's bags and everybody is told the outcome.
using kg.ValheimEnchantmentSystem.UI;

namespace kg.ValheimEnchantmentSystem
{
    public static class EnchantmentSideEffects
    {
        public static void ApplyAttemptResult(EnchantmentResult result)
        {
            if (result == null || !result.Attempted) return;
            if (result.Destroyed && Player.m_localPlayer) Player.m_localPlayer.GetInventory().RemoveItem(result.Item);
            Notifications_UI.Send(new Notifications_UI.Notification
            {
                PlayerName = result.PlayerName, ItemPrefab = result.Prefab, Type = result.Type, PrevLevel = result.PrevLevel, Level = result.Level,
            });
        }
    }
}
