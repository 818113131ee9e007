// Small working replacement for the shared TalmeVik API (not the published assembly): a line of text to type.
using System;

namespace TalmeVik.API
{
    public class InputDialog : Dialog
    {
        readonly Action<string> _submit;
        readonly Action _cancel;
        readonly Func<string, bool> _valid;
        public override DialogKind Kind => DialogKind.Input;
        // 0: no limit.
        public int CharLimit { get; }
        public string Placeholder { get; }
        // The text it starts with, then the text submitted.
        public string Value { get; set; }

        internal InputDialog(string title, string text, Action<string> submit, Action cancel, int charLimit, Func<string, bool> valid, string placeholder)
            : base(title, text)
        {
            _submit = submit; _cancel = cancel; CharLimit = charLimit; _valid = valid; Placeholder = placeholder;
        }

        public bool IsValid(string value) => _valid == null || _valid(value);

        // A text the dialog doesn't accept leaves it open.
        public void Submit(string value)
        {
            if (!IsValid(value)) return;
            Value = value;
            Close();
            _submit?.Invoke(value);
        }

        public void Cancel() { Close(); _cancel?.Invoke(); }
    }
}
