using System.Diagnostics.CodeAnalysis;
using HarmonyLib;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Runic Crafting: its patch on the HUD's build piece panel is always stripped. While the
    /// override setting is on and this mod crafts or builds from chests, its patches on the
    /// requirement, placement and crafting methods are stripped too; otherwise they are
    /// restored.
    /// </summary>
    public static class RunicCrafting
    {
        public static bool On;
        private static bool _stripped;

        public static void Probe()
        {
            // Detected by GUID only. No Runic Crafting types are looked up.
            On = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("chazman.RunicCrafting");
            if (!On) return;
            // this mod's HUD draws the selected build piece panel itself
            ModHub.Strip(AccessTools.Method(typeof(global::Hud), "SetupPieceInfo"),
                "RunicCrafting",
                "this mod's HUD always draws the selected build piece panel itself; this is not affected by the Runic Crafting override setting.",
                "RunicCrafting.Hud");
            Strip();
        }

        /// <summary>Strips or restores Runic Crafting's patches to match the current settings.</summary>
        public static void Strip()
        {
            if (!On) return;
            // Restore when the override is off or when neither chest option is on.
            if (!Plugin.OverrideRunicCrafting.Value || (!Net.Policy.FromChests && !Net.Policy.BuildFromChests))
            {
                // _stripped keeps this idempotent: repeated calls with unchanged settings do
                // nothing, and a restore happens only after a strip.
                if (!_stripped) return;
                _stripped = false;
                ModHub.Restore("RunicCrafting");
                Plugin.Log.LogInfo("Runic Crafting: its own crafting/building patches were restored.");
                return;
            }
            if (_stripped) return;
            _stripped = true;
            const string why = "this mod crafts from chests itself ([Chests] FromChests); set it and [Chests] BuildFromChests to false to let Runic Crafting handle it.";
            var pl = typeof(Player);
            var inv = typeof(InventoryGui);
            ModHub.Strip(AccessTools.Method(pl, "HaveRequirementItems"), "RunicCrafting", why);
            // Only this overload, picked by its parameter types, is stripped.
            ModHub.Strip(AccessTools.Method(pl, "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(pl, "ConsumeResources"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(pl, "TryPlacePiece"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(pl, "UpdatePlacement"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(pl, "PlacePiece"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(inv, "DoCrafting"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(inv, "SetupRequirement"), "RunicCrafting", why);
            ModHub.Strip(AccessTools.Method(inv, "SetupRequirementList"), "RunicCrafting", why);
            Plugin.Log.LogInfo("Runic Crafting detected: its crafting/building patches were replaced by this mod's; its cooking, refuel and area-repair features stay.");
        }
    }
}
