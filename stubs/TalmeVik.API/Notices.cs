// Small working replacement for the shared TalmeVik API (not the published assembly): the notice registry. Notices.Show hands a mod's notice to
// the registered provider; with a provider registered, NoticeBridge also hands it the game's own messages.
namespace TalmeVik.API
{
    public static class Notices
    {
        static readonly Providers<NoticeProvider> All = new Providers<NoticeProvider>();

        // The game's messages go to the provider (the game's own unlock and biome banners then stay quiet).
        public static bool BridgeEnabled => All.Current != null && NoticeBridge.Patched;

        public static void Register(string owner, NoticeProvider provider)
        {
            All.Set(owner, provider);
            NoticeBridge.Patch();
        }

        public static void Unregister(string owner) => All.Drop(owner);

        // True when the provider showed it.
        public static bool Show(Notice n)
        {
            NoticeProvider p = All.Current;
            return p != null && n != null && p.Show(n);
        }
    }
}
