// Stand-in for Artisan Mastery's shipwreck (not the mod): the first time the local player comes
// within reach, its find is pinned on the map, untyped, with the mod's wreck icon.
using UnityEngine;

namespace ArtisanMastery
{
    public class Shipwreck : MonoBehaviour
    {
        public float m_discoverRange = 30f;
        private bool m_found;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (m_found || !player || !Minimap.instance) return;
            if (Utils.DistanceXZ(player.transform.position, transform.position) > m_discoverRange) return;
            m_found = true;
            Minimap.PinData pin = Minimap.instance.AddPin(transform.position, Minimap.PinType.None, "$location_shipwreck", true, false);
            pin.m_icon = ArtisanMasteryPlugin.WreckIcon;
        }
    }
}
