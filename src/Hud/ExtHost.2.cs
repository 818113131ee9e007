using UnityEngine;

namespace LanlaNia.Hud
{
    /// <summary>Ticks mod elements after every game panel has laid out, inside the layout group.</summary>
    public sealed class ExtHost : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so the mod elements tick once the game panels have
        /// laid out for the frame.
        /// </summary>
        private void LateUpdate() => ExtElements.Tick();
    }
}
