// Stand-in for Path of Valheiman's PassiveTree.UI.LootFilterWindow (not the mod): its loot filter
// window, made on the game's inventory screen the first time it is toggled.
using UnityEngine;

namespace PassiveTree.UI
{
    public static class LootFilterWindow
    {
        private static GameObject _window;

        public static bool IsOpen => _window && _window.activeInHierarchy;

        public static void Toggle()
        {
            if (!_window)
            {
                if (!InventoryGui.instance) return;
                _window = new GameObject("PT_LootFilter", typeof(RectTransform));
                _window.transform.SetParent(InventoryGui.instance.transform, false);
                _window.SetActive(false);
            }
            _window.SetActive(!_window.activeSelf);
        }
    }
}
