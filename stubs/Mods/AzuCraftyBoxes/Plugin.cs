// Stand-in for AzuCraftyBoxes' plug-in class (not the mod): registers the mod and binds its settings:
// on or off, the range of the chests it pulls from, and the items and chests it leaves alone.
using BepInEx;
using BepInEx.Configuration;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public enum Toggle { Off, On }

        public static ConfigEntry<Toggle> ModEnabled;
        public static ConfigEntry<float> mRange;
        internal static ConfigEntry<string> ExcludedItems;
        internal static ConfigEntry<string> ExcludedContainers;

        private void Awake()
        {
            ModEnabled = Config.Bind("General", "ModEnabled", Toggle.On, "Crafting and building pull materials from nearby chests.");
            mRange = Config.Bind("General", "ContainerRange", 20f, "How far, in meters, the chests it pulls from may be.");
            ExcludedItems = Config.Bind("General", "ExcludedItems", "", "Item prefabs (comma separated) never pulled.");
            ExcludedContainers = Config.Bind("General", "ExcludedContainers", "", "Container prefabs (comma separated) never pulled from.");
        }
    }
}
