// Stand-in for Magic Supremacy's plug-in class (not the mod): registers under the GUID the plug-in
// checks, makes its tomes and applies its own patches (the Inspiration controller on players, its
// panel on the HUD, its tome slot).
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Magic_Supremacy
{
    [BepInPlugin("exampleauthor1.Magic_Supremacy", "Magic_Supremacy", "1.0.0")]
    public class MagicSupremacyPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> ProgressPerPoint;
        internal static ConfigEntry<int> MaxPoints;
        internal static ConfigEntry<float> ProgressPerSecond;

        void Awake()
        {
            ProgressPerPoint = Config.Bind("Inspiration", "ProgressPerPoint", 120f, "Progress one Inspiration point takes.");
            MaxPoints = Config.Bind("Inspiration", "MaxPoints", 3, "Inspiration points a tome holds.");
            ProgressPerSecond = Config.Bind("Inspiration", "ProgressPerSecond", 60f, "Progress gained each second while a tome is worn.");
            TomeItems.Init();
            OwnSlots.SlotOf = i => CustomSlotSystem.IsCustomSlotItem(i) ? "tome" : null;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(MagicSupremacyPlugin).Assembly);
        }
    }
}
