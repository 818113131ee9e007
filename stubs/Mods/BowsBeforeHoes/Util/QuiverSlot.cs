// Stand-in for BowsBeforeHoes' BowsBeforeHoes.Util.QuiverSlot (not the mod): put on a quiver
// item's drop prefab, it marks the item as a quiver.
using UnityEngine;

namespace BowsBeforeHoes.Util
{
    public class QuiverSlot : MonoBehaviour
    {
    }
}
