// Stand-in for Epic Loot's EpicLoot.Crafting.AugmentHelper (not the mod): makes the augment dialog.
namespace EpicLoot.Crafting
{
    public static class AugmentHelper
    {
        public static AugmentChoiceDialog CreateAugmentChoiceDialog(UnityEngine.Transform parent) => AugmentChoiceDialog.Create(parent);
    }
}
