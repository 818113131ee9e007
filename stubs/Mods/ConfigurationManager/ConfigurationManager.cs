// Stand-in for Configuration Manager's plug-in (not the mod): its settings window, shown while
// DisplayingWindow is true; its own key flips it.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        private ConfigEntry<KeyboardShortcut> _keybind;

        public bool DisplayingWindow { get; set; }

        private void Awake()
        {
            _keybind = Config.Bind("General", "Show window", new KeyboardShortcut(KeyCode.F1), "The key that shows or hides the settings window.");
        }

        private void Update()
        {
            if (_keybind.Value.IsDown()) DisplayingWindow = !DisplayingWindow;
        }
    }
}
