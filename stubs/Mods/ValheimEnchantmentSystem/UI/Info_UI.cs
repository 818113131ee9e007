// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.Info_UI (not the mod): its
// guide window (a GameObject, no art), opened on a page with a search.
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.UI
{
    public static class Info_UI
    {
        static GameObject _window;

        internal static void Init(Transform parent)
        {
            _window = new GameObject("VES_Info");
            _window.transform.SetParent(parent, false);
            _window.SetActive(false);
        }

        public static void Show(InfoPanelCategory category, string search) => _window.SetActive(true);

        internal static void Hide() => _window.SetActive(false);

        public static bool IsVisible() => _window && _window.activeSelf;
    }
}
