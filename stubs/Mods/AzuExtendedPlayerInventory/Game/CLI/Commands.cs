// Stand-in for AzuExtendedPlayerInventory's console commands (not the mod): azuepi_slots lists its
// slots.
using HarmonyLib;

namespace AzuEPI.Game.CLI
{
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Commands
    {
        static void Postfix()
        {
            new Terminal.ConsoleCommand("azuepi_slots", "Lists the slots of AzuExtendedPlayerInventory", args =>
                args.Context.AddString(API.GetSlotCount() + " slots: " + string.Join(", ", API.GetSlots().OriginalSlotNames)));
        }
    }
}
