// Stand-in for Path of Valheiman's PassiveTree.EnergyShield (not the mod): the shield its talents give
// over health. Max is the local player's shield talent while the shield is switched on; Current fills
// up towards it, a quarter of it a second, and is regenerating until it is full.
using UnityEngine;

namespace PassiveTree
{
    public static class EnergyShield
    {
        private const float RefillPerSecond = 0.25f;

        public static float Current;

        public static float Max
        {
            get
            {
                Progress p = Progress.Current;
                if (p == null || !Plugin.ShieldEnabled.Value) return 0f;
                return p.Stats.Get(Stat.EnergyShield);
            }
        }

        public static bool Regenerating => Current < Max;

        internal static void Tick(float dt)
        {
            float max = Max;
            Current = Current > max ? max : Mathf.Min(max, Current + max * RefillPerSecond * dt);
        }
    }
}
