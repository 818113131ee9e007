// Small working replacement for the shared TalmeVik API (not the published assembly): one dialog a mod asked for. It is open while the
// provider that took it shows it; answering or Close hides it there.
namespace TalmeVik.API
{
    public abstract class Dialog
    {
        public abstract DialogKind Kind { get; }
        public string Title { get; }
        public string Text { get; }
        // Body text centred rather than left-aligned.
        public bool Centered { get; set; }
        public bool IsOpen { get; private set; }
        DialogProvider _shownBy;

        protected Dialog(string title, string text) { Title = title; Text = text; }

        internal void Open(DialogProvider p)
        {
            if (p == null || !p.Show(this)) return;
            _shownBy = p;
            IsOpen = true;
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _shownBy.Hide(this);
            _shownBy = null;
        }
    }
}
