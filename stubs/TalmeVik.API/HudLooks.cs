// Small working replacement for the shared TalmeVik API (not the published assembly): which of the host's look settings a HUD element takes.
using System;

namespace TalmeVik.API
{
    [Flags]
    public enum HudLooks
    {
        None = 0,
        Border = 1,      // panel colour
        Accent = 2,
        Backdrop = 4,    // background
        Fill = 8,        // transparency
        Font = 16,       // text size
        Caption = 32
    }
}
