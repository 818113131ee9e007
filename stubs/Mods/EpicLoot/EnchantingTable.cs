// Stand-in for Epic Loot's EpicLoot_UnityLib.EnchantingTable (not the mod): the table piece in the
// world; using it opens the mod's enchanting window on it.
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class EnchantingTable : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            EnchantingTableUI.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
