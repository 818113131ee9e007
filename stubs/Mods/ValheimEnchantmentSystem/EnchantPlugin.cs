// Stand-in for Valheim Enchantment System's plug-in class (not the mod): binds its settings, makes its
// scroll items and its windows, applies its patches under its GUID, adds its words, opens its window on
// its key and shows its queued result notices one a frame.
using BepInEx;
using HarmonyLib;
using kg.ValheimEnchantmentSystem.Configs;
using kg.ValheimEnchantmentSystem.Items_Structures;
using kg.ValheimEnchantmentSystem.UI;

namespace kg.ValheimEnchantmentSystem
{
    [BepInPlugin(Guid, "Valheim Enchantment System", "1.0.0")]
    public class EnchantPlugin : BaseUnityPlugin
    {
        public const string Guid = "kg.ValheimEnchantmentSystem";

        private void Awake()
        {
            SyncedData.Bind(Config);
            VES_UI.Init(Config, transform);
            Info_UI.Init(transform);
            Notifications_UI.Init(transform);
            ScrollRegistry.Init();
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(EnchantPlugin).Assembly);
            harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"), postfix: new HarmonyMethod(typeof(Words), nameof(Words.Add)));
            Words.Add(Localization.instance);
        }

        private void Update()
        {
            if (VES_UI._keyboardShortcut.Value.IsDown() && Player.m_localPlayer)
            {
                if (VES_UI.IsVisible()) VES_UI.Hide(); else VES_UI.Show();
            }
            Notifications_UI.Tick();
        }
    }
}
