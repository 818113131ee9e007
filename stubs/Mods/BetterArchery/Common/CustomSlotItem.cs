// Stand-in for BetterArchery's Common.CustomSlotItem (not the mod): put on an item's drop prefab, it
// names the custom slot the item is worn in ("quiver").
using UnityEngine;

namespace Common
{
    public class CustomSlotItem : MonoBehaviour
    {
        public string m_slotName;
    }
}
