// Stand-in for AzuAutoStore's AzuAutoStore.Patches.Favoriting.UserConfig (not the mod): the items the
// player keeps from storing, by name, from its configuration.
using System;
using BepInEx.Configuration;

namespace AzuAutoStore.Patches.Favoriting
{
    public static class UserConfig
    {
        internal static ConfigEntry<string> Favorites;

        public static bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item) =>
            Array.IndexOf(Favorites.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), item.m_dropPrefab ? item.m_dropPrefab.name : "") >= 0;
    }
}
