// Small working replacement for the shared TalmeVik API (not the published assembly): a question with its own answers, the last one being the way out.
using System;
using System.Collections.Generic;

namespace TalmeVik.API
{
    public class ChoiceDialog : Dialog
    {
        readonly Action _cancel;
        public override DialogKind Kind => DialogKind.Choice;
        public IReadOnlyList<ChoiceButton> Buttons { get; }

        internal ChoiceDialog(string title, string text, ChoiceButton[] buttons, Action cancel) : base(title, text)
        {
            Buttons = buttons ?? new ChoiceButton[0];
            _cancel = cancel;
        }

        public void Choose(int index)
        {
            if (index < 0 || index >= Buttons.Count) return;
            Close();
            Buttons[index].Click?.Invoke();
        }

        public void Cancel() { Close(); _cancel?.Invoke(); }
    }
}
