using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;

namespace LanlaNia.Link
{
    /// <summary>
    /// How TalmeVik.API.Dialogs.Show reaches the UI. Returning false leaves the caller's own popup in
    /// charge, which is what happens while the UI or its popups are off or Epic Loot's own window is open.
    /// </summary>
    public sealed class UiDialogs : DialogProvider
    {
        /// <summary>
        /// The checks run in order, so nothing is presented while any of the earlier conditions
        /// fails.
        /// </summary>
        public override bool Show(Dialog dialog) =>
            Plugin.Styled && Prefs.Dialogs.Active && !EpicLoot.NativeOpen && PopupView.Present(dialog);

        public override void Hide(Dialog dialog) => PopupView.Remove(dialog);
    }
}
