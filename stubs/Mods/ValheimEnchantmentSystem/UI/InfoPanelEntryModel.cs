// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.InfoPanelEntryModel (not the
// mod): one guide entry.
using System.Collections.Generic;

namespace kg.ValheimEnchantmentSystem.UI
{
    public class InfoPanelEntryModel
    {
        public List<InfoPanelIconModel> Icons = new List<InfoPanelIconModel>();
        public string BodyText, AdditionalText;
        public bool StartExpanded;
    }
}
