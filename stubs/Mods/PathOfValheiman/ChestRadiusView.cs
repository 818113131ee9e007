// Stand-in for Path of Valheiman's PassiveTree.ChestRadiusView (not the mod): the ring that shows its
// chest radius around the player, made, sized or taken away by Ensure after ChestRadius.Showing.
using UnityEngine;

namespace PassiveTree
{
    public static class ChestRadiusView
    {
        private static GameObject _ring;

        public static void Ensure()
        {
            Player p = Player.m_localPlayer;
            bool show = ChestRadius.Showing && ChestRadius.Taken && p;
            if (!show)
            {
                if (_ring) Object.Destroy(_ring);
                _ring = null;
                return;
            }
            if (!_ring)
            {
                _ring = new GameObject("PT_ChestRadius");
                _ring.transform.SetParent(p.transform, false);
            }
            float r = ChestRadius.Reach(p.GetCurrentCraftingStation());
            _ring.transform.localScale = new Vector3(r * 2f, 1f, r * 2f);
        }
    }
}
