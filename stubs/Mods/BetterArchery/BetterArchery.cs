// Stand-in for BetterArchery's plug-in class (not the mod): its quiver switch, the row its quiver
// lives on, whether the local player wears a quiver, its quiver keys (a held key plus one key per
// quiver cell) and their captions. Awake binds them, makes its quiver and applies its patches.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "BetterArchery", "1.9.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ConfigQuiverEnabled;
        public static int QuiverRowIndex;
        public static ConfigEntry<KeyboardShortcut> HoldingKeyCode;
        public static ConfigEntry<KeyboardShortcut>[] KeyCodes;

        void Awake()
        {
            ConfigQuiverEnabled = Config.Bind("Quiver", "Enabled", true, "The quiver and its row.");
            HoldingKeyCode = Config.Bind("Quiver", "HoldingKey", new KeyboardShortcut(KeyCode.LeftAlt), "Held to use a quiver key.");
            KeyCodes = new ConfigEntry<KeyboardShortcut>[3];
            for (int i = 0; i < KeyCodes.Length; i++)
                KeyCodes[i] = Config.Bind("Quiver", "Slot" + (i + 1), new KeyboardShortcut(KeyCode.Z + i), "Key of quiver cell " + (i + 1) + ".");
            QuiverItem.Init();
            OwnSlots.SlotOf = CustomSlots.SlotOf;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(BetterArchery).Assembly);
        }

        // The local player wears an item of the quiver slot.
        public static bool IsQuiverEquipped()
        {
            Player p = Player.m_localPlayer;
            return p && OwnSlots.Worn(p, "quiver") != null;
        }

        // The caption of quiver cell i: the held key and the cell's key.
        public static string GetBindingLabel(int index)
        {
            KeyCode held = HoldingKeyCode.Value.MainKey, key = KeyCodes[index].Value.MainKey;
            return held == KeyCode.None ? key.ToString() : held + "+" + key;
        }
    }
}
