// Small working replacement for the shared TalmeVik API (not the published assembly): the kinds of dialog.
namespace TalmeVik.API
{
    public enum DialogKind { Message, Confirm, Input, Choice }
}
