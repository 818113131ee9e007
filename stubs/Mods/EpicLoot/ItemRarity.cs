// Stand-in for Epic Loot's rarity of a magic item (not the mod): the grades the plug-in names by
// their "$mod_epicloot_<grade>" words.
namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
    }
}
