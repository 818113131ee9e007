// Stand-in for AzuAutoStore's plug-in class (not the mod): registers the mod, binds its store key
// and favourite items, and stores on that key.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuAutoStore
{
    [BepInPlugin("Azumatt.AzuAutoStore", "AzuAutoStore", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        ConfigEntry<KeyboardShortcut> _storeKey;

        private void Awake()
        {
            _storeKey = Config.Bind("General", "StoreKey", new KeyboardShortcut(KeyCode.Period), "Stores carried items into the nearby chests that hold their kind.");
            Patches.Favoriting.UserConfig.Favorites = Config.Bind("General", "Favorites", "", "Item names (comma separated) that are never stored.");
        }

        private void Update()
        {
            if (Player.m_localPlayer && _storeKey.Value.IsDown()) Store.Nearby(Player.m_localPlayer);
        }
    }
}
