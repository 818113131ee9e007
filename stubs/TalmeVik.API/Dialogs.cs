// Small working replacement for the shared TalmeVik API (not the published assembly): the dialog registry. Each call makes a dialog and hands it
// to the registered provider's Show; it comes back open when the provider shows it. This replacement has no
// window of its own: with no provider, or one that declines, the dialog comes back closed (IsOpen false).
using System;

namespace TalmeVik.API
{
    public static class Dialogs
    {
        static readonly Providers<DialogProvider> All = new Providers<DialogProvider>();

        public static void Register(string owner, DialogProvider provider) => All.Set(owner, provider);
        public static void Unregister(string owner) => All.Drop(owner);

        public static MessageDialog Message(string title, string text, Action ok = null, string okText = null) =>
            Open(new MessageDialog(title, text, ok, okText));

        public static ConfirmDialog Confirm(string title, string text, Action yes, Action no = null, string yesText = null, string noText = null) =>
            Open(new ConfirmDialog(title, text, yes, no, yesText, noText));

        public static InputDialog Input(string title, string text, Action<string> submit, Action cancel = null, int charLimit = 0,
            Func<string, bool> valid = null, string placeholder = null) =>
            Open(new InputDialog(title, text, submit, cancel, charLimit, valid, placeholder));

        public static ChoiceDialog Choice(string title, string text, Action cancel, params ChoiceButton[] buttons) =>
            Open(new ChoiceDialog(title, text, buttons, cancel));

        static T Open<T>(T d) where T : Dialog
        {
            d.Open(All.Current);
            return d;
        }
    }
}
