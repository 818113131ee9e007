// Stand-in for BowsBeforeHoes' plug-in class (not the mod): its quiver keys' modifier and quiver
// size; Awake makes its quiver and applies its patches under its GUID.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes
{
    [BepInPlugin("Azumatt.BowsBeforeHoes", "BowsBeforeHoes", "1.3.0")]
    public class BowsBeforeHoesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyboardShortcut> configHotkeysModifier;
        internal static ConfigEntry<int> QuiverSlots;

        void Awake()
        {
            configHotkeysModifier = Config.Bind("Quiver", "HotkeysModifier", new KeyboardShortcut(KeyCode.LeftShift), "Held with a digit to pick a quiver cell.");
            QuiverSlots = Config.Bind("Quiver", "Slots", 3, "Cells in a quiver.");
            Util.QuiverItems.Init();
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(BowsBeforeHoesPlugin).Assembly);
        }
    }
}
