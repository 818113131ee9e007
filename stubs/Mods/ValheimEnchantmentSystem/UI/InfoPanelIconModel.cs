// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.InfoPanelIconModel (not the
// mod): one icon of a guide entry, with its tooltip.
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.UI
{
    public class InfoPanelIconModel
    {
        public Sprite Icon;
        public string TooltipTopic, TooltipText;
        public bool Highlight;
    }
}
