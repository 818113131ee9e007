// Stand-in for Artisan Mastery's navigation mark (not the mod): a placed mark keeps an untyped map
// pin with the mod's navigation icon at its place while it stands.
using UnityEngine;

namespace ArtisanMastery
{
    public class NavigationMark : MonoBehaviour
    {
        private Minimap.PinData m_pin;

        private void Start()
        {
            if (!Minimap.instance) return;
            m_pin = Minimap.instance.AddPin(transform.position, Minimap.PinType.None, "", false, false);
            m_pin.m_icon = ArtisanMasteryPlugin.NavigationIcon;
        }

        private void OnDestroy()
        {
            if (m_pin != null && Minimap.instance) Minimap.instance.RemovePin(m_pin);
        }
    }
}
