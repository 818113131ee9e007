// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.VES_UI (not the mod): its
// enchant window (a GameObject shown and hidden, no art), its key, its sounds and the length of its
// attempt animation.
using BepInEx.Configuration;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.UI
{
    public static class VES_UI
    {
        public static ConfigEntry<KeyboardShortcut> _keyboardShortcut;
        public static ConfigEntry<float> _enchantmentAnimationDuration;
        public static AudioSource AUsrc;
        public static AudioClip _oneSecondClip, _successSound, _failSound, _click;

        static GameObject _window;

        internal static void Init(ConfigFile cfg, Transform parent)
        {
            _keyboardShortcut = cfg.Bind("UI", "Keyboard shortcut", new KeyboardShortcut(KeyCode.K), "Opens the enchant window.");
            _enchantmentAnimationDuration = cfg.Bind("UI", "Enchantment animation duration", 1f, "Seconds an attempt takes.");
            _window = new GameObject("VES_UI");
            _window.transform.SetParent(parent, false);
            _window.SetActive(false);
            AUsrc = _window.AddComponent<AudioSource>();
            _oneSecondClip = new AudioClip();
            _successSound = new AudioClip();
            _failSound = new AudioClip();
            _click = new AudioClip();
        }

        public static void Show() => _window.SetActive(true);

        public static void Hide() => _window.SetActive(false);

        public static bool IsVisible() => _window && _window.activeSelf;
    }
}
