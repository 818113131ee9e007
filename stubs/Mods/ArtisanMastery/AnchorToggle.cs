// Stand-in for Artisan Mastery's anchor upgrade (not the mod): using it drops or weighs the anchor
// of the ship it sits on, kept in the ship's ZDO state (non-zero: down).
using UnityEngine;

namespace ArtisanMastery
{
    public class AnchorToggle : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZNetView nview = GetComponentInParent<ZNetView>();
            if (hold || !nview || !nview.IsValid()) return false;
            ZDO zdo = nview.GetZDO();
            zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) != 0 ? 0 : 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
