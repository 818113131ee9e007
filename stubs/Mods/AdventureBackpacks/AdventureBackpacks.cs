// Stand-in for Adventure Backpacks' plug-in class (not the mod): registers under the GUID the
// plug-in checks; Awake binds the backpack's size and its open key, makes its backpacks and applies
// its patches.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdventureBackpacks
{
    [BepInPlugin("someauthor.mods.adventurebackpacks", "Adventure Backpacks", "1.7.0")]
    public class AdventureBackpacks : BaseUnityPlugin
    {
        internal static ConfigEntry<int> Columns, Rows;
        internal static ConfigEntry<KeyCode> OpenKey;

        void Awake()
        {
            Columns = Config.Bind("Backpack", "Columns", 6, "Cells in a row of a backpack.");
            Rows = Config.Bind("Backpack", "Rows", 3, "Rows of a backpack.");
            OpenKey = Config.Bind("Backpack", "OpenKey", KeyCode.I, "Opens the worn backpack.");
            Items.BackpackItems.Init();
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(AdventureBackpacks).Assembly);
        }
    }
}
