// Stand-in for Balrond Runeforging's BalrondItemRarity.UI.ImproveUIState (not the mod): whether its
// Improve tab is selected, whether an improvement runs and for how long, and its tab button.
using UnityEngine.UI;

namespace BalrondItemRarity.UI
{
    public static class ImproveUIState
    {
        public static bool Active;
        public static bool IsImproving;
        public static float ImproveTimer;
        public static Button TabButton;
        internal static ItemDrop.ItemData Item;

        public static void Reset()
        {
            Active = false;
            IsImproving = false;
            ImproveTimer = 0f;
            Item = null;
            if (TabButton) TabButton.interactable = true;
        }
    }
}
