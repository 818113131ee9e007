// Small working replacement for the shared TalmeVik API (not the published assembly): what shows notices; false leaves a notice to the game.
namespace TalmeVik.API
{
    public abstract class NoticeProvider
    {
        public abstract bool Show(Notice n);
    }
}
