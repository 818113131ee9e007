// Stand-in for RunicStorage's RunicStorage.Runtime.MultiAccessChestView (not the mod): its shared
// window over a chest, which stays open on a chest that this player does not own, so that every
// player using the chest sees its items at once.
using HarmonyLib;

namespace RunicStorage.Runtime
{
    public static class MultiAccessChestView
    {
        static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        // True while its window shows this chest and another player (or none) holds it.
        public static bool IsRunicView(Container container)
        {
            InventoryGui gui = InventoryGui.instance;
            return gui && container && Current(gui) == container && !container.IsOwner();
        }
    }
}
