// Small working replacement for the shared TalmeVik API (not the published assembly): what shows dialogs; false from Show leaves the dialog closed.
namespace TalmeVik.API
{
    public abstract class DialogProvider
    {
        public abstract bool Show(Dialog d);
        public abstract void Hide(Dialog d);
    }
}
