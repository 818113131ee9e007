// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.InfoPanelCategory (not the
// mod): the guide's three pages.
namespace kg.ValheimEnchantmentSystem.UI
{
    public enum InfoPanelCategory { Requirements = 0, Stats = 1, Chances = 2 }
}
