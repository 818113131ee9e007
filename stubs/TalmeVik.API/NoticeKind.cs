// Small working replacement for the shared TalmeVik API (not the published assembly): the kinds of notice.
namespace TalmeVik.API
{
    // Log: a top-left message line; Blip: a centre message; Unlock: a new thing learnt; Biome: a biome found.
    public enum NoticeKind { Log, Blip, Unlock, Biome }
}
