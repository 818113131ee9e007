// Stand-in for Path of Valheiman's PassiveTree.UI.AilmentHudBridge (not the mod): its creature health
// bars with their ailments, an object PT_AilmentBars on the game's enemy HUD, shown while HealthEnabled
// (while the game has an enemy HUD).
using UnityEngine;

namespace PassiveTree.UI
{
    public static class AilmentHudBridge
    {
        private static GameObject _bars;

        public static bool HealthEnabled => EnemyHud.instance != null;

        internal static void Tick()
        {
            bool on = HealthEnabled;
            if (on && !_bars)
            {
                _bars = new GameObject("PT_AilmentBars", typeof(RectTransform));
                _bars.transform.SetParent(EnemyHud.instance.transform, false);
            }
            if (_bars && _bars.activeSelf != on) _bars.SetActive(on);
        }
    }
}
