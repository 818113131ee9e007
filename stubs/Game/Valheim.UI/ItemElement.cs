// Stand-in for the game's Valheim.UI.ItemElement (not the game): a radial segment for an item of the
// player's inventory; interacting uses the item.
namespace Valheim.UI
{
    public class ItemElement : RadialMenuElement
    {
        ItemDrop.ItemData m_item;

        public void Init(ItemDrop.ItemData item)
        {
            m_item = item;
            name = item.m_shared.m_name;
            transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite = item.GetIcon();
        }

        public override void Interact(RadialBase radial)
        {
            Player player = Player.m_localPlayer;
            if (player && m_item != null) player.UseItem(player.GetInventory(), m_item, false);
            base.Interact(radial);
        }
    }
}
