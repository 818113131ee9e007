// Stand-in for Equipment and Quick Slots' plug-in class (not the mod): the plug-in reads nothing of
// it but its presence under its GUID, which makes it leave the player's inventory to this mod.
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("exampleauthor.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
    }
}
