/*
 * Registers one provider of each kind with the TalmeVik API under a single id, and later
 * unregisters them under that same id. Attach reads the API's contract number first, and Detach
 * also clears the UI's own state. Tab and container dock claims are made and released only when
 * the API reports those features.
 */
using System;
using TalmeVik.API;
using LanlaNia.Hud;

namespace LanlaNia.Link
{
    // Registers this UI's providers with the shared API and releases them again.
    public static class ApiLink
    {
        public static void Attach()
        {
            int contract = Contract();

            // A contract below 2 only logs a warning; Attach still goes on to register every
            // provider.
            if (contract < 2)
                Plugin.Log.LogWarning("TalmeVik UI: TalmeVik API " + Api.Version + " is older than this mod expects " +
                    "(contract 2); slots of other mods through AzuEPI will not show. " +
                    "Update TalmeVik API.");

            // Every register, unregister, claim and release call uses the same id string, so
            // Detach can only undo what Attach did while the two stay identical.
            TalmeVik.API.Notices.Register("talmeVik.valheim.ui", new UiNotices());
            Dialogs.Register("talmeVik.valheim.ui", new UiDialogs());
            HudElements.Register("talmeVik.valheim.ui", new UiHud());
            CustomSlots.Register("talmeVik.valheim.ui", new UiSlots());
            Themes.Register("talmeVik.valheim.ui", new UiTheme());
            HudGauges.Register("talmeVik.valheim.ui", new UiGauges());
            // The claims sit behind Api.Has checks so an API without tabs or docks is never asked
            // for them.
            if (Api.Has("tabs")) ClaimTabs();
            if (Api.Has("containers.dock")) ClaimDocks();
        }

        static void ClaimTabs() => CharacterTabs.Claim("talmeVik.valheim.ui");
        static void ClaimDocks() => ContainerDocks.Claim("talmeVik.valheim.ui");
        static void ReleaseTabs() => CharacterTabs.Release("talmeVik.valheim.ui");
        static void ReleaseDocks() => ContainerDocks.Release("talmeVik.valheim.ui");

        // Read by reflection: older API assemblies in a modpack must read as contract 0,
        // not throw out of Attach() and skip every registration.
        static int Contract()
        {
            try { return (int)typeof(Api).GetField("Contract").GetRawConstantValue(); }
            catch { return 0; }
        }

        public static void Detach()
        {
            TalmeVik.API.Notices.Unregister("talmeVik.valheim.ui");
            Dialogs.Unregister("talmeVik.valheim.ui");
            HudElements.Unregister("talmeVik.valheim.ui");
            CustomSlots.Unregister("talmeVik.valheim.ui");
            Themes.Unregister("talmeVik.valheim.ui");
            HudGauges.Unregister("talmeVik.valheim.ui");
            // These checks mirror Attach, so a release is only attempted where a claim could have
            // been made.
            if (Api.Has("tabs")) ReleaseTabs();
            if (Api.Has("containers.dock")) ReleaseDocks();
            // UI state is cleared last, after the providers that feed gauges and HUD elements are
            // unregistered.
            Mods.PovTrinkets.Remove();
            Mods.PovLootTab.Remove();
            Inv.CustomStore.Clear();
            GaugeViews.Clear();
            ExtElements.Clear();
        }
    }
}
