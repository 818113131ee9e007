// Small working replacement for the shared TalmeVik API (not the published assembly): a message to read and close.
using System;

namespace TalmeVik.API
{
    public class MessageDialog : Dialog
    {
        readonly Action _ok;
        public override DialogKind Kind => DialogKind.Message;
        // Null: the host's own word.
        public string OkText { get; }

        internal MessageDialog(string title, string text, Action ok, string okText) : base(title, text) { _ok = ok; OkText = okText; }

        public void Ok() { Close(); _ok?.Invoke(); }
    }
}
