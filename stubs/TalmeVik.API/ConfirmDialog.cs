// Small working replacement for the shared TalmeVik API (not the published assembly): a yes/no question.
using System;

namespace TalmeVik.API
{
    public class ConfirmDialog : Dialog
    {
        readonly Action _yes, _no;
        public override DialogKind Kind => DialogKind.Confirm;
        // Null: the host's own words.
        public string YesText { get; }
        public string NoText { get; }

        internal ConfirmDialog(string title, string text, Action yes, Action no, string yesText, string noText) : base(title, text)
        {
            _yes = yes; _no = no; YesText = yesText; NoText = noText;
        }

        public void Yes() { Close(); _yes?.Invoke(); }
        public void No() { Close(); _no?.Invoke(); }
    }
}
