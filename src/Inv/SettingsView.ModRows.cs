/*
 * Builds the backpack and mod-integration rows of the settings view by binding Plugin
 * configuration entries to the shared row helpers through getter and setter lambdas rather than
 * copied values. Each method passes the layout position y by reference to every helper it calls,
 * so the rows it draws share one vertical cursor. OwnerRow calls also receive a display name for
 * the other mod, while ModRow, SegRow and SwitchRow calls do not.
 */
using LanlaNia.Core;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Rows are drawn in call order, so moving a call changes where that row appears.
        /// </summary>
        private void BackpackRows(ref float y)
        {
            ModRow(Loc.OptSlotBackpack, ref y, () => Plugin.SlotBackpack.Value,
                v => Plugin.SlotBackpack.Value = v, Loc.OptSlotBackpack, Loc.OptSlotOn, Loc.OptSlotOff);
            // The selected index is cast straight to BackpackClick, so the label array must keep
            // the enum's value order: index 0 is Move and index 1 is Drop.
            SegRow(Loc.OptBackpackClick, ref y, new[] { Loc.BackpackClickMove, Loc.BackpackClickDrop },
                () => (int)Plugin.BackpackCtrlClick.Value,
                i => Plugin.BackpackCtrlClick.Value = (Plugin.BackpackClick)i, null);
            SwitchRow(Loc.OptBackpackCraft, ref y, () => Plugin.BackpackCraft.Value,
                v => Plugin.BackpackCraft.Value = v, null, null);
        }

        /// <summary>
        /// The toggle maps to a two-value setting: on selects TalmeVik, off selects ConfigurationManager, so any
        /// other ModsKind value reads as off.
        /// </summary>
        private void ConfigManagerRow(ref float y) => OwnerRow(Loc.OptOverrideCm, ref y,
            () => Plugin.ModsWindow.Value == Plugin.ModsKind.TalmeVik,
            v => Plugin.ModsWindow.Value = v ? Plugin.ModsKind.TalmeVik : Plugin.ModsKind.ConfigurationManager,
            "Configuration Manager", Loc.OptOverrideCm, Loc.OptOverrideCmOn, Loc.OptOverrideCmOff);

        /// <summary>
        /// While Epi.Pending is set, the title becomes the base label, a " · " separator and the
        /// pending text.
        /// </summary>
        private void EpiRow(ref float y) => OwnerRow(LanlaNia.Mods.Epi.Pending
            ? $"{Loc.OptOverrideEpi} · {Loc.OptOverrideEpiPending}" : Loc.OptOverrideEpi, ref y,
            () => Plugin.OverrideEpi.Value, v => Plugin.OverrideEpi.Value = v,
            "AzuEPI", Loc.OptOverrideEpi, Loc.OptOverrideEpiOn, Loc.OptOverrideEpiOff);

        private void RunicCraftingRows(ref float y)
        {
            OwnerRow(Loc.OptOverrideRunicCrafting, ref y,
                () => Plugin.OverrideRunicCrafting.Value, v => Plugin.OverrideRunicCrafting.Value = v,
                "Runic Crafting", Loc.OptOverrideRunicCrafting, Loc.OptOverrideRunicCraftingOn, Loc.OptOverrideRunicCraftingOff);
            // Binds the same OverrideOttoFuel setting with the same strings as OttoFuelRow.
            ModRow(Loc.OptOttoFuel, ref y, () => Plugin.OverrideOttoFuel.Value, v => Plugin.OverrideOttoFuel.Value = v,
                Loc.OptOttoFuel, Loc.OptOttoFuelOn, Loc.OptOttoFuelOff);
        }

        private void VneiRow(ref float y) => OwnerRow(Loc.OptOverrideVnei, ref y,
            () => Plugin.OverrideVnei.Value, v => Plugin.OverrideVnei.Value = v,
            "VNEI", Loc.OptOverrideVnei, Loc.OptOverrideVneiOn, Loc.OptOverrideVneiOff);

        private void OttoFuelRow(ref float y) => ModRow(Loc.OptOttoFuel, ref y, () => Plugin.OverrideOttoFuel.Value,
            v => Plugin.OverrideOttoFuel.Value = v, Loc.OptOttoFuel, Loc.OptOttoFuelOn, Loc.OptOttoFuelOff);

        private void RunicStorageRow(ref float y) => OwnerRow(Loc.OptOverrideRunicStorage, ref y,
            () => Plugin.OverrideRunicStorage.Value, v => Plugin.OverrideRunicStorage.Value = v,
            "Runic Storage", Loc.OptOverrideRunicStorage, Loc.OptOverrideRunicStorageOn, Loc.OptOverrideRunicStorageOff);

        /// <summary>
        /// Both flags set gives "Plant Everything / Valharvest", Everything alone gives "Plant
        /// Everything", and every other case gives "Valharvest", including when neither flag is
        /// set.
        /// </summary>
        private void PlantTimersRow(ref float y) => OwnerRow(Loc.OptOverridePlantTimers, ref y,
            () => Plugin.OverridePlantTimers.Value, v => Plugin.OverridePlantTimers.Value = v,
            LanlaNia.Mods.PlantTimers.Everything && LanlaNia.Mods.PlantTimers.Valharvest ? "Plant Everything / Valharvest"
            : LanlaNia.Mods.PlantTimers.Everything ? "Plant Everything" : "Valharvest",
            Loc.OptOverridePlantTimers, Loc.OptOverridePlantTimersOn, Loc.OptOverridePlantTimersOff);
    }
}
