// Small working replacement for the shared TalmeVik API (not the published assembly): one notice for the registered notice provider.
using UnityEngine;

namespace TalmeVik.API
{
    public class Notice
    {
        public NoticeKind Kind { get; set; }
        // The message as given, untranslated (Log and Blip).
        public string Raw { get; set; }
        public int Amount { get; set; }
        public Sprite Icon { get; set; }
        // Came through the game's own message calls.
        public bool Vanilla { get; set; }
        // The game's message log still gets a line after a provider showed it; a provider that logs it itself clears this.
        public bool Log { get; set; } = true;
        public string Title { get; set; }
        public string Text { get; set; }
        // A found biome plays its sound.
        public bool Stinger { get; set; }
    }
}
