// Stand-in for VNEI's VNEI.UI.BaseUI (not the mod): its browser's view of one item's recipes (an object
// shown, no art).
using UnityEngine;
using VNEI.Logic;

namespace VNEI.UI
{
    public class BaseUI : MonoBehaviour
    {
        public Item currentItem;

        public void ShowRecipe(Item item, bool playerView)
        {
            currentItem = item;
            gameObject.SetActive(true);
        }
    }
}
