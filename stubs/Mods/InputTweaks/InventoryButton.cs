// Stand-in for InputTweaks' InventoryButton (not the mod): one cell in its lists, the cell's input
// handler and its grid position.
using UnityEngine;

namespace InputTweaks
{
    public class InventoryButton
    {
        public UIInputHandler inputHandler;
        public Vector2i position;
    }
}
