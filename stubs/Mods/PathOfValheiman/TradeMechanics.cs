// Stand-in for Path of Valheiman's PassiveTree.TradeMechanics (not the mod): its extra inventory rows.
// Rows is what the row talent gives (up to three); TickRows sets the local player's pack to the
// game's four rows plus those.
using UnityEngine;

namespace PassiveTree
{
    public static class TradeMechanics
    {
        private const int PackRows = 4;

        public static int Rows(StatSet stats) => stats == null ? 0 : Mathf.Clamp((int)stats.Get(Stat.InventoryRows), 0, 3);

        public static void TickRows(Player p)
        {
            Progress progress = Progress.Current;
            if (!p || progress == null || progress.Owner != p) return;
            Inventory inv = p.GetInventory();
            int want = PackRows + Rows(progress.Stats);
            if (inv.GetHeight() != want) inv.SetHeight(want);
        }
    }
}
