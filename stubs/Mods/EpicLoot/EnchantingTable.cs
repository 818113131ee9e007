// Stand-in for Epic Loot's EpicLoot_UnityLib.EnchantingTable (not the mod): the table piece in the
// world, hovered with its name and use key; using it opens the mod's enchanting window on it.
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class EnchantingTable : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

        public string GetHoverName() => GetComponent<Piece>() ? GetComponent<Piece>().m_name : "$piece_enchantingtable";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            EnchantingTableUI.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
