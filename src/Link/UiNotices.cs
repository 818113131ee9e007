using TalmeVik.API;
using LanlaNia.Hud;
using Notice = TalmeVik.API.Notice;

namespace LanlaNia.Link
{
    /// <summary>
    /// How TalmeVik.API.Notices reach the UI. A false result leaves the notice to the API's own
    /// handling.
    /// </summary>
    public sealed class UiNotices : NoticeProvider
    {
        public override bool Show(Notice n)
        {
            // Off switch: returning false hands the event back to TalmeVik API.
            if (!Plugin.Active) return false;

            switch (n.Kind)
            {
                case NoticeKind.Log:
                    if (!LanlaNia.Hud.Notices.TryMessage(MessageHud.instance, MessageHud.MessageType.TopLeft, n.Raw, n.Amount,
                        n.Icon ? n.Icon : LanlaNia.Hud.Notices.HintIcon, !n.Vanilla)) return false;
                    // Cleared only once the card is shown; a failed TryMessage returns false with
                    // Log untouched.
                    n.Log = false;              // the card IS the log entry now; no second line
                    return true;

                case NoticeKind.Blip:
                    // Center blips come into the feed only when CenterToFeed is on.
                    if (!Plugin.CenterToFeed.Value) return false;
                    if (!LanlaNia.Hud.Notices.TryMessage(MessageHud.instance, MessageHud.MessageType.TopLeft, n.Raw, n.Amount,
                        n.Icon ? n.Icon : LanlaNia.Hud.Notices.HintIcon, true)) return false;
                    n.Log = false;
                    return true;

                case NoticeKind.Unlock:
                    if (LanlaNia.Hud.Notices.TryUnlock(n.Icon, n.Title, n.Text)) return true;
                    // When the direct unlock fails, the notice is queued on the message stack;
                    // with no stack, it goes back to the API.
                    if (HudRoot.Messages == null) return false;
                    HudRoot.Messages.QueueUnlock(n.Icon, n.Title, n.Text);
                    return true;

                case NoticeKind.Biome:
                    if (HudRoot.Messages == null) return false;
                    HudRoot.Messages.QueueBiome(n.Text, n.Stinger);
                    return true;

                default: return false;
            }
        }
    }
}
