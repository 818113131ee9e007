// Stand-in for Passive Powers' PassivePowers.PassivePowers (not the mod): the plug-in class. Bosses
// grant powers that the player may select several of (the game's m_guardianPower then holds their
// names, comma-separated); each selected slot has its key, and the powers used actively share one
// cooldown. Its settings are bound in Awake.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PassivePowers
{
    [BepInPlugin("org.bepinex.plugins.passivepowers", "Passive Powers", "1.0.0")]
    public class PassivePowers : BaseUnityPlugin
    {
        // How many powers may be selected at once: one key a slot.
        const int Slots = 7;

        // The key of each selected power's slot, in the order of the selection.
        public static ConfigEntry<KeyboardShortcut>[] bossPowerKeys;
        // The cooldown, in seconds, that every active use starts.
        public static ConfigEntry<int> activeBossPowerCooldown;
        // The powers whose active use is switched on, by their status effect's name.
        internal static ConfigEntry<string> activeBossPowers;

        void Awake()
        {
            bossPowerKeys = new ConfigEntry<KeyboardShortcut>[Slots];
            for (int i = 0; i < Slots; i++)
                bossPowerKeys[i] = Config.Bind("2 - Keys", "Boss power " + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt),
                    "The key that uses the selected power in this slot.");
            activeBossPowerCooldown = Config.Bind("1 - General", "Active power cooldown", 600, "Seconds before a power can be used again.");
            activeBossPowers = Config.Bind("1 - General", "Active powers", "GP_Eikthyr,GP_TheElder,GP_Bonemass,GP_Moder,GP_Yagluth,GP_Queen,GP_Fader",
                "The powers that can be used actively, by name.");
        }
    }
}
