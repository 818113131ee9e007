// Stand-in for Jewelcrafting's plug-in class Jewelcrafting.Jewelcrafting (not the mod): its two slot
// settings, its gem and jewellery items, its words, and its patches applied under its GUID.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Jewelcrafting
{
    [BepInPlugin(Guid, "Jewelcrafting", "1.0.0")]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.jewelcrafting";

        public enum Toggle { Off = 0, On = 1 }

        public static ConfigEntry<Toggle> ringSlot, necklaceSlot;

        private void Awake()
        {
            ringSlot = Config.Bind("General", "Ring slot", Toggle.On, "A slot of its own for rings.");
            necklaceSlot = Config.Bind("General", "Necklace slot", Toggle.On, "A slot of its own for necklaces.");
            GemStoneSetup.Init();
            OwnSlots.SlotOf = JewelrySlots.SlotOf;
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Jewelcrafting).Assembly);
            harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"), postfix: new HarmonyMethod(typeof(Words), nameof(Words.Add)));
            Words.Add(Localization.instance);
        }
    }
}
