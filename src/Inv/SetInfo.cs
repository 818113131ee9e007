using System.Collections.Generic;

namespace LanlaNia.Inv
{
    // A gear set as shown in the panel: its pieces and the bonuses of each tier.
    public sealed class SetInfo
    {
        public string Name;                 // null when no set is shown
        public string Id;
        public int Have;                    // how many pieces of the set are worn
        public int Size;                    // pieces in the set; 0 when unset

        public readonly List<string> Pieces = new List<string>(6);
        /// <summary>
        /// Kept index-aligned with Pieces: PieceOn[i] says whether Pieces[i] is worn.
        /// </summary>
        public readonly List<bool> PieceOn = new List<bool>(6);
        public readonly List<string> Bonus = new List<string>(6);
        public readonly List<string> BonusN = new List<string>(6);
        /// <summary>
        /// Bonus, BonusN and BonusOn hold one entry per tier at the same index.
        /// </summary>
        public readonly List<bool> BonusOn = new List<bool>(6);

        public bool Any { get { return Name != null; } }

        public void Clear()
        {
            // Resets every field, so Any becomes false and the instance can be refilled.
            Name = Id = null;
            Have = Size = 0;
            Pieces.Clear(); PieceOn.Clear();
            Bonus.Clear(); BonusN.Clear(); BonusOn.Clear();
        }
    }
}
