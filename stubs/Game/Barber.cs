// Stand-in for the game's barber station (not the game): a chair the player walks up to; its Use shows
// the game's barber panel (PlayerCustomizaton) for the local player.
using UnityEngine;

public class Barber : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_barber";

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !PlayerCustomizaton.m_barberInstance) return false;
        PlayerCustomizaton.m_barberInstance.m_rootPanel.SetActive(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
