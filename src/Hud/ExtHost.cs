using UnityEngine;

namespace LanlaNia.Hud
{
    /// <summary>Every extension element, once a frame, after the mod's own Update.</summary>
    public sealed class ExtHost : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update of the frame, whatever the script order.
        /// </summary>
        private void LateUpdate()
        {
            ExtElements.Tick();
        }
    }
}
