// Stand-in for the game's Valheim.UI.ValheimRadialConfig (not the game): the radial menu's main
// page; its groups include the hotbar (the items of the first inventory row).
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "$radial_main";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddHotbarGroup(radial, elements);
            radial.ConstructRadial(elements);
        }

        void AddHotbarGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            for (int x = 0; x < 8; x++)
            {
                ItemDrop.ItemData item = player.GetInventory().GetItemAt(x, 0);
                if (item == null) continue;
                ItemElement element = Instantiate(RadialData.SO.ItemElement);
                element.Init(item);
                element.CloseOnInteract = () => true;
                elements.Add(element);
            }
        }
    }
}
