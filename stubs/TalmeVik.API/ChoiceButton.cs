// Small working replacement for the shared TalmeVik API (not the published assembly): one answer of a choice dialog.
using System;

namespace TalmeVik.API
{
    public class ChoiceButton
    {
        public string Text { get; }
        internal readonly Action Click;

        public ChoiceButton(string text, Action click) { Text = text; Click = click; }
    }
}
