// Stand-in for Epic Loot's augment page panel (not the mod): a magic item, for one coal, is offered
// a choice of other rarities in the augment dialog.
namespace EpicLoot_UnityLib
{
    public class AugmentUI : EnchantingTableUIPanelBase
    {
        protected override string ActionLabel => "$mod_epicloot_augment";

        protected override bool Usable(ItemDrop.ItemData item) => EpicLoot.ItemDataExtensions.IsMagic(item);

        protected override void DoMainAction(ItemDrop.ItemData item) =>
            EpicLoot.Crafting.AugmentHelper.CreateAugmentChoiceDialog(EnchantingTableUI.instance.transform).Show(item);
    }
}
