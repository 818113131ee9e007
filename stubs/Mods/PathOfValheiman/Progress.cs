// Stand-in for Path of Valheiman's PassiveTree.Progress (not the mod): a player's progress through the
// tree, with the stats its taken talents give. Current is the local player's, null without one.
using System.Collections.Generic;

namespace PassiveTree
{
    public class Progress
    {
        private static readonly Dictionary<Player, Progress> Sessions = new Dictionary<Player, Progress>();

        public readonly StatSet Stats = new StatSet();

        public Player Owner { get; }

        private Progress(Player owner) { Owner = owner; }

        public static Progress Current => Of(Player.m_localPlayer);

        // One session a living player; those of destroyed players are let go.
        internal static Progress Of(Player player)
        {
            if (!player) return null;
            if (Sessions.TryGetValue(player, out Progress p)) return p;
            var gone = new List<Player>();
            foreach (Player other in Sessions.Keys) if (!other) gone.Add(other);
            foreach (Player other in gone) Sessions.Remove(other);
            return Sessions[player] = new Progress(player);
        }
    }
}
