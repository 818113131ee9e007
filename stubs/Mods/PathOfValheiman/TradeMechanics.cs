// Stand-in for Path of Valheiman's PassiveTree.TradeMechanics (not the mod): its extra inventory rows.
// Rows is what the row talent gives (up to three), PackRows a player's pack: the game's four rows plus
// those; TickRows sets the local player's pack to them.
using UnityEngine;

namespace PassiveTree
{
    public static class TradeMechanics
    {
        private const int GameRows = 4;

        public static int Rows(StatSet stats) => stats == null ? 0 : Mathf.Clamp((int)stats.Get(Stat.InventoryRows), 0, 3);

        internal static int PackRows(Player p) => GameRows + Rows(Progress.Of(p)?.Stats);

        public static void TickRows(Player p)
        {
            Progress progress = Progress.Current;
            if (progress == null || progress.Owner != p) return;
            Inventory inv = p.GetInventory();
            int want = PackRows(p);
            if (inv.GetHeight() != want) inv.SetHeight(want);
        }
    }
}
