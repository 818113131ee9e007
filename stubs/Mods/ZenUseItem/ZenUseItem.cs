// Stand-in for ZenUseItem's plug-in class (not the mod): its use-item key, and its patch on the
// inventory's right click, applied under its GUID: with the key's modifiers held, a right-clicked item
// is used on what the player looked at before opening the bags.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ZenUseItem
{
    [BepInPlugin(Guid, "ZenUseItem", "1.0.0")]
    public class ZenUseItem : BaseUnityPlugin
    {
        public const string Guid = "ZenDragon.ZenUseItem";

        static ConfigEntry<KeyboardShortcut> _useItem;
        static GameObject _lookedAt;

        private void Awake()
        {
            _useItem = Config.Bind("Controls", "Inventory - Use Item", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.RightAlt), "Uses the clicked item on what you look at.");
            new Harmony(Guid).PatchAll(typeof(ZenUseItem).Assembly);
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p && !InventoryGui.IsVisible()) _lookedAt = p.GetHoverObject();
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        static class UseOnLookedAt
        {
            static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                Player p = Player.m_localPlayer;
                if (!p || item == null || _useItem.Value.MainKey != KeyCode.Mouse1 || !_useItem.Value.Modifiers.All(Input.GetKey)) return true;
                Interactable target = _lookedAt ? _lookedAt.GetComponentInParent<Interactable>() : null;
                if (target == null) return true;
                target.UseItem(p, item);
                return false;
            }
        }
    }
}
