/*
 * Defines the UI's shared visual styles as static data. Styles holds readonly BoxStyle instances,
 * each built from Palette colours and Shadow atoms and then adjusted by chained calls such as
 * With, Bottom, Striped, Dashed, Hatched and Clone. TextStyle pairs a TMP font with size, colour,
 * spacing and an uppercase flag. Its Shadow method swaps in a cached copy of the font material
 * with the TMP underlay turned on. Asc, Desc and the Baseline pair turn the font's face metrics
 * into vertical offsets for placing a label. The static initialisers run top to bottom, so any
 * field that reads another field must stay below it.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using TMPro;
using UnityEngine;

namespace LanlaNia.Theme
{
    // ---------- shared style atoms ----------
    public static class Styles
    {
        // shadow atoms, so colours stay in Palette and there is one place to tweak
        public static readonly Shadow SlotInset = Shadow.In(0f, 2f, 8f, Palette.Black55);

        // ---- SH: Slot family ----
        public static readonly BoxStyle SlotEmpty = new BoxStyle(8f, Palette.Black34, Palette.BrassLine14).With(SlotInset);
        /// <summary>
        /// SlotHas repeats its two Rgba literals in SlotEq, SlotHasHover, ReqSlot and
        /// SlotLockedHas, so a change to the slot fill must be made in each of those places.
        /// </summary>
        public static readonly BoxStyle SlotHas = new BoxStyle(8f, Palette.Rgba(64, 51, 40, 0.62f), Palette.Rgba(28, 22, 18, 0.78f), Palette.BrassLine40).With(SlotInset);
        /// <summary>
        /// Stacks three shadows: a Ring and a Glow built from the same brass RGB at alphas 0.3 and
        /// 0.1, then the shared SlotInset. SlotEmptyHover and SlotHasHover use the same stack in
        /// the paler gold tone.
        /// </summary>
        public static readonly BoxStyle SlotEq = new BoxStyle(8f, Palette.Rgba(64, 51, 40, 0.62f), Palette.Rgba(28, 22, 18, 0.78f), Palette.Brass).With(
            Shadow.Ring(1f, Palette.Rgba(217, 183, 109, 0.3f)),
            Shadow.Glow(6f, Palette.Rgba(217, 183, 109, 0.1f)),
            SlotInset);
        /// <summary>
        /// Circ has no shadow, whereas Circ40 below adds SlotInset and uses a plain black fill.
        /// </summary>
        public static readonly BoxStyle Circ = new BoxStyle(16f, Palette.Black42, Palette.BrassLine28);

        // ---- SH: Glass rails / cards / panel frame (one box suite) ----
        public static readonly BoxStyle Glass = new BoxStyle(8f, Palette.Glass, Palette.BrassLine24).With(Shadow.Drop(0f, 8f, 24f, new Color(0f, 0f, 0f, 0.4f)));
        /// <summary>
        /// Glass, Pill and Card differ only in the first value (8, 999, 10), which is far beyond
        /// any other here. Their drop shadow is written out three times, not shared.
        /// </summary>
        public static readonly BoxStyle Pill = new BoxStyle(999f, Palette.Glass, Palette.BrassLine24).With(Shadow.Drop(0f, 8f, 24f, new Color(0f, 0f, 0f, 0.4f)));
        public static readonly BoxStyle Card = new BoxStyle(10f, Palette.Glass, Palette.BrassLine24).With(Shadow.Drop(0f, 8f, 24f, new Color(0f, 0f, 0f, 0.4f)));
        /// <summary>
        /// Key and KeySmall differ only in that first value (5 vs 4). Both use Bottom(2f) and a
        /// zero-blur drop shadow offset by 1.
        /// </summary>
        public static readonly BoxStyle Key = new BoxStyle(5f, Palette.Hex(0x3D3229), Palette.Hex(0x221B16), Palette.BrassLine45).Bottom(2f)
            .With(Shadow.Drop(0f, 1f, 0f, Palette.Black60));
        /// <summary>
        /// Must stay identical to Key apart from the first value, because nothing derives it from
        /// Key.
        /// </summary>
        public static readonly BoxStyle KeySmall = new BoxStyle(4f, Palette.Hex(0x3D3229), Palette.Hex(0x221B16), Palette.BrassLine45).Bottom(2f)
            .With(Shadow.Drop(0f, 1f, 0f, Palette.Black60));
        /// <summary>
        /// Track and TrackTall share colours and the inset shadow and differ only in the first
        /// value (6 vs 12).
        /// </summary>
        public static readonly BoxStyle Track = new BoxStyle(6f, Palette.Black55, Palette.BrassLine32).With(Shadow.In(0f, 2f, 6f, Palette.Black60));
        public static readonly BoxStyle TrackTall = new BoxStyle(12f, Palette.Black55, Palette.BrassLine32).With(Shadow.In(0f, 2f, 6f, Palette.Black60));
        /// <summary>
        /// The four badge styles all follow one pattern: two hex colours plus a translucent white
        /// last colour whose alpha varies between 0.18 and 0.25.
        /// </summary>
        public static readonly BoxStyle BadgeBlood = new BoxStyle(6f, Palette.Hex(0xCD4D40), Palette.Hex(0x8C2C25), new Color(1f, 1f, 1f, 0.18f));
        public static readonly BoxStyle BadgeAmber = new BoxStyle(6f, Palette.Hex(0xE0B53F), Palette.Hex(0xA8801E), new Color(1f, 1f, 1f, 0.25f));
        public static readonly BoxStyle BadgeAdrenaline = new BoxStyle(6f, Palette.Hex(0xE07A4A), Palette.Hex(0xA8401F), new Color(1f, 1f, 1f, 0.22f));
        public static readonly BoxStyle BadgeEitr = new BoxStyle(6f, Palette.Hex(0x7D8DE0), Palette.Hex(0x4B5AB0), new Color(1f, 1f, 1f, 0.22f));
        /// <summary>
        /// CheatMark is the only badge with a drop shadow and a dark, nearly opaque last colour.
        /// </summary>
        public static readonly BoxStyle CheatMark = new BoxStyle(4f, Palette.Hex(0xF0C24A), Palette.Hex(0xB8861E), Palette.Rgba(20, 14, 8, 0.85f))
            .With(Shadow.Drop(0f, 1f, 3f, Palette.Black60));
        /// <summary>
        /// Panel is the only striped style. Its second shadow uses the public constructor with
        /// inset: true, zero offsets and 1 as the fourth value, unlike the In/Drop/Ring helpers
        /// used elsewhere.
        /// </summary>
        public static readonly BoxStyle Panel = new BoxStyle(10f, Palette.Rgba(29, 24, 21, 0.92f), Palette.Rgba(19, 15, 12, 0.93f), Palette.BrassLine32)
            .Striped(0.012f)
            .With(Shadow.Drop(0f, 18f, 50f, Palette.Black55), new Shadow(0f, 0f, 0f, 1f, Palette.Black55, inset: true));
        /// <summary>
        /// PanelInner sets Palette.Clear as its first colour and has no shadow.
        /// </summary>
        public static readonly BoxStyle PanelInner = new BoxStyle(6f, Palette.Clear, Palette.Rgba(214, 178, 110, 0.12f));
        public static readonly BoxStyle Req = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.30f), Palette.Rgba(214, 178, 110, 0.25f));
        /// <summary>
        /// Rebuilds Req's arguments and then applies Dashed(4f, 3f) instead of cloning Req, so the
        /// two must be kept in step by hand. The 4/3 pair matches PinGhost and the locked slots.
        /// </summary>
        public static readonly BoxStyle ReqDashed = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.30f), Palette.Rgba(214, 178, 110, 0.25f)).Dashed(4f, 3f);

        // ---- SH: Btn family ----
        public static readonly BoxStyle Btn = new BoxStyle(8f, Palette.Hex(0xE6C67E), Palette.Hex(0xB98F3C), Palette.Hex(0x6B5426))
            .With(new Shadow(0f, 1f, 0f, 0f, new Color(1f, 1f, 1f, 0.4f), inset: true), Shadow.Drop(0f, 6f, 18f, new Color(0f, 0f, 0f, 0.45f)));
        /// <summary>
        /// BtnHover keeps Btn's layout but uses lighter hex colours and raises the inset white from
        /// 0.4 to 0.45.
        /// </summary>
        public static readonly BoxStyle BtnHover = new BoxStyle(8f, Palette.Hex(0xF0D391), Palette.Hex(0xC79C45), Palette.Hex(0x7A6230))
            .With(new Shadow(0f, 1f, 0f, 0f, new Color(1f, 1f, 1f, 0.45f), inset: true), Shadow.Drop(0f, 6f, 18f, new Color(0f, 0f, 0f, 0.45f)));
        /// <summary>
        /// BtnTrack reuses the Track inset shadow over a half-black fill.
        /// </summary>
        public static readonly BoxStyle BtnTrack = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.5f), Palette.BrassLine32)
            .With(Shadow.In(0f, 2f, 6f, Palette.Black60));
        public static readonly BoxStyle Search = new BoxStyle(7f, new Color(0f, 0f, 0f, 0.35f), Palette.BrassLine32);
        /// <summary>
        /// SearchFocus keeps Search's fill and adds a gold last colour plus a 1-wide ring.
        /// </summary>
        public static readonly BoxStyle SearchFocus = new BoxStyle(7f, new Color(0f, 0f, 0f, 0.35f), Palette.Rgba(230, 199, 124, 0.8f))
            .With(Shadow.Ring(1f, Palette.Rgba(230, 199, 124, 0.3f)));
        /// <summary>
        /// RowOn and RowHover use the same brass RGB, with alphas 0.14/0.5 against 0.07/0.2.
        /// </summary>
        public static readonly BoxStyle RowOn = new BoxStyle(7f, Palette.Rgba(217, 183, 109, 0.14f), Palette.Rgba(217, 183, 109, 0.5f));
        public static readonly BoxStyle RowHover = new BoxStyle(7f, Palette.Rgba(217, 183, 109, 0.07f), Palette.Rgba(217, 183, 109, 0.2f));
        /// <summary>
        /// TabBox, TabBoxHover and TabBoxOn step up their brass alphas in the same way as the row
        /// pair.
        /// </summary>
        public static readonly BoxStyle TabBox = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.26f), Palette.Rgba(214, 178, 110, 0.16f));
        public static readonly BoxStyle TabBoxHover = new BoxStyle(8f, Palette.Rgba(217, 183, 109, 0.07f), Palette.Rgba(217, 183, 109, 0.35f));
        public static readonly BoxStyle TabBoxOn = new BoxStyle(8f, Palette.Rgba(217, 183, 109, 0.14f), Palette.Rgba(217, 183, 109, 0.55f));
        /// <summary>
        /// BtnDarkHover drops BtnDark's inset highlight and keeps only the drop shadow.
        /// </summary>
        public static readonly BoxStyle BtnDark = new BoxStyle(7f, Palette.Hex(0x3D3229), Palette.Hex(0x221B16), Palette.Brass50)
            .With(new Shadow(0f, 1f, 0f, 0f, new Color(1f, 1f, 1f, 0.06f), inset: true), Shadow.Drop(0f, 6f, 18f, new Color(0f, 0f, 0f, 0.45f)));
        public static readonly BoxStyle BtnDarkHover = new BoxStyle(7f, Palette.Hex(0x4A3D32), Palette.Hex(0x2A221B), Palette.Gold)
            .With(Shadow.Drop(0f, 6f, 18f, new Color(0f, 0f, 0f, 0.45f)));

        // ---- SH: Map surfaces ----
        public static readonly BoxStyle MapFrame = new BoxStyle(10f, Palette.Clear, Palette.BrassLine45)
            .With(Shadow.Ring(4f, Palette.Rgba(10, 8, 6, 0.8f)), Shadow.Ring(5f, Palette.Rgba(217, 183, 109, 0.25f)), Shadow.Drop(0f, 30f, 80f, new Color(0f, 0f, 0f, 0.7f)));
        /// <summary>
        /// Glass78 and Glass78Flat differ in first-colour alpha (0.78 vs 0.82) and in how strong
        /// the drop shadow is.
        /// </summary>
        public static readonly BoxStyle Glass78 = new BoxStyle(8f, Palette.Rgba(14, 11, 9, 0.78f), Palette.Rgba(214, 178, 110, 0.3f))
            .With(Shadow.Drop(0f, 8f, 24f, new Color(0f, 0f, 0f, 0.45f)));
        public static readonly BoxStyle Glass78Flat = new BoxStyle(8f, Palette.Rgba(14, 11, 9, 0.82f), Palette.Rgba(214, 178, 110, 0.3f))
            .With(Shadow.Drop(0f, 2f, 6f, new Color(0f, 0f, 0f, 0.35f)));
        /// <summary>
        /// Chip, ChipHover and ChipOff share the 14 first value. ChipOff uses the same colours as
        /// OwnerTrack below.
        /// </summary>
        public static readonly BoxStyle Chip = new BoxStyle(14f, Palette.Rgba(217, 183, 109, 0.14f), Palette.Rgba(214, 178, 110, 0.35f));
        public static readonly BoxStyle ChipHover = new BoxStyle(14f, Palette.Rgba(217, 183, 109, 0.22f), Palette.Rgba(230, 199, 124, 0.6f));
        public static readonly BoxStyle ChipOff = new BoxStyle(14f, Palette.Rgba(14, 11, 9, 0.6f), Palette.Rgba(214, 178, 110, 0.18f));
        public static readonly BoxStyle OwnerTrack = new BoxStyle(8f, Palette.Rgba(14, 11, 9, 0.6f), Palette.Rgba(214, 178, 110, 0.18f));
        /// <summary>
        /// OwnerFill is the only style here that passes a trailing 0f, with Palette.Clear as its
        /// second colour.
        /// </summary>
        public static readonly BoxStyle OwnerFill = new BoxStyle(8f, Palette.Brass, Palette.Clear, 0f);
        public static readonly BoxStyle Tool = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.3f), Palette.Rgba(214, 178, 110, 0.28f));
        public static readonly BoxStyle ToolHover = new BoxStyle(8f, Palette.Rgba(217, 183, 109, 0.12f), Palette.Rgba(230, 199, 124, 0.8f));
        /// <summary>
        /// ToolOn adds a ring, which Tool and ToolHover lack.
        /// </summary>
        public static readonly BoxStyle ToolOn = new BoxStyle(8f, Palette.Rgba(217, 183, 109, 0.20f), Palette.Gold)
            .With(Shadow.Ring(1f, Palette.Rgba(230, 199, 124, 0.4f)));
        /// <summary>
        /// SwitchOn and SwitchOff differ only in the first colour. Both share the half-black second
        /// colour.
        /// </summary>
        public static readonly BoxStyle SwitchOn = new BoxStyle(11f, Palette.Hex(0x7FAE5C), new Color(0f, 0f, 0f, 0.5f));
        public static readonly BoxStyle SwitchOff = new BoxStyle(11f, Palette.Hex(0x3D3229), new Color(0f, 0f, 0f, 0.5f));
        public static readonly BoxStyle ScaleBar = new BoxStyle(0f, Palette.Clear, Palette.Rgba(217, 183, 109, 0.6f));
        /// <summary>
        /// Pin, PinDeath and PinPlayer differ only in the second colour. PinBoss is larger (20) and
        /// takes 2f as its trailing value.
        /// </summary>
        public static readonly BoxStyle Pin = new BoxStyle(16f, Palette.Rgba(18, 14, 11, 0.88f), Palette.Rgba(230, 199, 124, 0.85f), 1.5f)
            .With(Shadow.Drop(0f, 2f, 8f, Palette.Black60));
        public static readonly BoxStyle PinBoss = new BoxStyle(20f, Palette.Rgba(40, 14, 11, 0.9f), Palette.Hex(0xD06A5A), 2f)
            .With(Shadow.Drop(0f, 2f, 8f, Palette.Black60));
        public static readonly BoxStyle PinDeath = new BoxStyle(16f, Palette.Rgba(18, 14, 11, 0.88f), Palette.Hex(0xB8BEC4), 1.5f)
            .With(Shadow.Drop(0f, 2f, 8f, Palette.Black60));
        public static readonly BoxStyle PinPlayer = new BoxStyle(16f, Palette.Rgba(18, 14, 11, 0.88f), Palette.Teal, 1.5f)
            .With(Shadow.Drop(0f, 2f, 8f, Palette.Black60));
        /// <summary>
        /// PinGhost has no drop shadow, and its first colour is a translucent brass that the other
        /// pins do not use.
        /// </summary>
        public static readonly BoxStyle PinGhost = new BoxStyle(16f, Palette.Rgba(217, 183, 109, 0.25f), Palette.Gold, 1.5f).Dashed(4f, 3f);
        /// <summary>
        /// PingRing and PingRing2 are a clear-filled pair. Only the outer one carries a glow.
        /// </summary>
        public static readonly BoxStyle PingRing = new BoxStyle(30f, Palette.Clear, Palette.Rgba(230, 199, 124, 0.9f), 2f)
            .With(Shadow.Glow(12f, Palette.Rgba(230, 199, 124, 0.6f)));
        public static readonly BoxStyle PingRing2 = new BoxStyle(16f, Palette.Clear, Palette.Rgba(230, 199, 124, 0.6f), 1.5f);
        // miniature ping rings; the big pair stays the marker flourish
        public static readonly BoxStyle PingRingSmall = new BoxStyle(18f, Palette.Clear, Palette.Rgba(230, 199, 124, 0.9f), 1.5f)
            .With(Shadow.Glow(8f, Palette.Rgba(230, 199, 124, 0.6f)));
        /// <summary>
        /// PingRing2Small leaves out the trailing 1.5f that PingRing2 passes.
        /// </summary>
        public static readonly BoxStyle PingRing2Small = new BoxStyle(10f, Palette.Clear, Palette.Rgba(230, 199, 124, 0.6f));
        public static readonly BoxStyle SkillRow = new BoxStyle(8f, new Color(0f, 0f, 0f, 0.24f), Palette.Rgba(214, 178, 110, 0.13f));
        public static readonly BoxStyle SkillIcon = new BoxStyle(21f, Palette.Rgba(217, 183, 109, 0.10f), Palette.Rgba(217, 183, 109, 0.32f));
        /// <summary>
        /// The Pip styles all use 0 as their first value. PipLost and PipNext add glows in red and
        /// gold.
        /// </summary>
        public static readonly BoxStyle Pip = new BoxStyle(0f, Palette.Clear, Palette.Rgba(217, 183, 109, 0.5f));
        public static readonly BoxStyle PipOn = new BoxStyle(0f, Palette.Brass, Palette.Brass);
        public static readonly BoxStyle PipLost = new BoxStyle(0f, Palette.Rgba(226, 103, 92, 0.45f), Palette.Hex(0xE2675C), 1f)
            .With(Shadow.Glow(8f, Palette.Rgba(226, 103, 92, 0.65f)));
        public static readonly BoxStyle PipNext = new BoxStyle(0f, Palette.Rgba(217, 183, 109, 0.3f), Palette.Gold)
            .With(Shadow.Glow(8f, Palette.Rgba(230, 199, 124, 0.6f)));
        /// <summary>
        /// ReqSlot is SlotHas with 6 instead of 8 as its first value.
        /// </summary>
        public static readonly BoxStyle ReqSlot = new BoxStyle(6f, Palette.Rgba(64, 51, 40, 0.62f), Palette.Rgba(28, 22, 18, 0.78f), Palette.BrassLine40).With(SlotInset);
        public static readonly BoxStyle Circ40 = new BoxStyle(16f, new Color(0f, 0f, 0f, 0.4f), Palette.BrassLine14).With(SlotInset);
        /// <summary>
        /// BuildReady is clear-filled with a green last colour and a faint green glow.
        /// </summary>
        public static readonly BoxStyle BuildReady = new BoxStyle(8f, Palette.Clear, Palette.Rgba(143, 191, 106, 0.9f), 1.5f)
            .With(Shadow.Glow(5f, Palette.Rgba(143, 191, 106, 0.22f)));
        /// <summary>
        /// SlotEmptyHover and SlotHasHover must stay above the locked hover fields that clone them.
        /// </summary>
        public static readonly BoxStyle SlotEmptyHover = new BoxStyle(8f, Palette.Black34, Palette.Gold)
            .With(Shadow.Ring(1f, Palette.Rgba(230, 199, 124, 0.4f)), Shadow.Glow(6f, Palette.Rgba(230, 199, 124, 0.1f)), SlotInset);
        public static readonly BoxStyle SlotHasHover = new BoxStyle(8f, Palette.Rgba(64, 51, 40, 0.62f), Palette.Rgba(28, 22, 18, 0.78f), Palette.Gold)
            .With(Shadow.Ring(1f, Palette.Rgba(230, 199, 124, 0.4f)), Shadow.Glow(6f, Palette.Rgba(230, 199, 124, 0.1f)), SlotInset);

        // ---- SH: locked slots ---- the marks for a slot you cannot use: dashed borders,
        // with the empty one also hatched, plus the corner badges.
        public static readonly BoxStyle SlotLockedEmpty = new BoxStyle(8f, Palette.Black34, Palette.Brass55)
            .Dashed(4f, 3f).Hatched(0.07f).With(SlotInset);
        /// <summary>
        /// SlotLockedHas is dashed but not hatched. Only the empty locked variants call
        /// Hatched(0.07f).
        /// </summary>
        public static readonly BoxStyle SlotLockedHas = new BoxStyle(8f, Palette.Rgba(64, 51, 40, 0.62f), Palette.Rgba(28, 22, 18, 0.78f), Palette.Brass55)
            .Dashed(4f, 3f).With(SlotInset);
        /// <summary>
        /// The locked hover variants are derived from earlier fields, so they inherit the ring,
        /// glow and inset stack. C# runs static initialisers in declaration order, so moving a
        /// source field below these lines would leave it null here and make the type's
        /// initialisation throw.
        /// </summary>
        public static readonly BoxStyle SlotLockedEmptyHover = SlotEmptyHover.Clone().Dashed(4f, 3f).Hatched(0.07f);
        public static readonly BoxStyle SlotLockedHasHover = SlotHasHover.Clone().Dashed(4f, 3f);
        /// <summary>
        /// SlotLockedEq adds dashes to the equipped look but no hatching.
        /// </summary>
        public static readonly BoxStyle SlotLockedEq = SlotEq.Clone().Dashed(4f, 3f);
        /// <summary>
        /// LockBadge and NoPortBadge share the 5 first value and the drop shadow. NoPortBadge swaps
        /// in reddish colours.
        /// </summary>
        public static readonly BoxStyle LockBadge = new BoxStyle(5f, Palette.Hex(0x3D3229), Palette.Hex(0x221B16), Palette.Rgba(217, 183, 109, 0.65f))
            .With(Shadow.Drop(0f, 2f, 6f, Palette.Black60));
        public static readonly BoxStyle NoPortBadge = new BoxStyle(5f, Palette.Hex(0x3A2420), Palette.Hex(0x1E1412), Palette.Rgba(226, 103, 92, 0.7f))
            .With(Shadow.Drop(0f, 2f, 6f, Palette.Black60));
        /// <summary>
        /// Seg, SegHover and SegOn follow the same alpha steps as the row and tab families.
        /// </summary>
        public static readonly BoxStyle Seg = new BoxStyle(7f, new Color(0f, 0f, 0f, 0.3f), Palette.BrassLine32);
        public static readonly BoxStyle SegHover = new BoxStyle(7f, Palette.Rgba(217, 183, 109, 0.09f), Palette.Rgba(217, 183, 109, 0.4f));
        public static readonly BoxStyle SegOn = new BoxStyle(7f, Palette.Rgba(217, 183, 109, 0.16f), Palette.Rgba(217, 183, 109, 0.6f));
        public static readonly BoxStyle WeightTrack = new BoxStyle(3f, new Color(0f, 0f, 0f, 0.5f), Palette.Rgba(214, 178, 110, 0.2f));
        // ---- SH: window-local controls
        public static readonly BoxStyle Tb = new BoxStyle(7f, Palette.Hex(0x3D3229), Palette.Hex(0x221B16), Palette.Rgba(214, 178, 110, 0.42f))
            .With(Shadow.Drop(0f, 1f, 0f, new Color(0f, 0f, 0f, 0.5f)));
        // the hover with a gold outline but without the ring and glow
        public static readonly BoxStyle TbHoverFlat = new BoxStyle(7f, Palette.Hex(0x4A3D32), Palette.Hex(0x2A221B), Palette.Gold)
            .With(Shadow.Drop(0f, 1f, 0f, new Color(0f, 0f, 0f, 0.5f)));
        /// <summary>
        /// TbHover is TbHoverFlat plus a 1-wide ring and a 14 glow, with the same drop shadow kept
        /// last.
        /// </summary>
        public static readonly BoxStyle TbHover = new BoxStyle(7f, Palette.Hex(0x4A3D32), Palette.Hex(0x2A221B), Palette.Gold)
            .With(Shadow.Ring(1f, Palette.Rgba(230, 199, 124, 0.45f)), Shadow.Glow(14f, Palette.Rgba(230, 199, 124, 0.22f)),
                  Shadow.Drop(0f, 1f, 0f, new Color(0f, 0f, 0f, 0.5f)));
        /// <summary>
        /// HudToggleHover uses a gold last colour at 0.8 alpha, like ToolHover.
        /// </summary>
        public static readonly BoxStyle HudToggle = new BoxStyle(6f, new Color(0f, 0f, 0f, 0.35f), Palette.Brass30);
        public static readonly BoxStyle HudToggleHover = new BoxStyle(6f, Palette.Rgba(217, 183, 109, 0.14f), Palette.Rgba(230, 199, 124, 0.8f));
    }

    // A text style resolves to a font + a cached shadow material.
    public sealed class TextStyle
    {
        /// <summary>
        /// The font every factory reads its material from. Shadow copies Font.material.
        /// </summary>
        public readonly TMP_FontAsset Font;
        public readonly float Size;
        public readonly Color Color;
        public readonly float Spacing;
        /// <summary>
        /// Set only by Display among the factories shown.
        /// </summary>
        public readonly bool Upper;
        /// <summary>
        /// This is the only mutable field. Shadow assigns it on this same instance, so calling
        /// Shadow on a shared TextStyle changes the material every holder of that style sees.
        /// </summary>
        public Material Material; // null = the font's shared material (crisp)

        /// <summary>
        /// Spacing defaults to 0 and Upper to false, unless the caller sets them.
        /// </summary>
        public TextStyle(TMP_FontAsset font, float size, Color color, float spacing = 0, bool upper = false)
        { Font = font; Size = size; Color = color; Spacing = spacing; Upper = upper; }

        /// <summary>
        /// Body, Medium and Bold take no spacing. SemiBold takes optional spacing, and Display
        /// defaults it to 14 and forces upper.
        /// </summary>
        public static TextStyle Body(float size, Color color) { return new TextStyle(Fonts.Regular, size, color); }
        public static TextStyle Medium(float size, Color color) { return new TextStyle(Fonts.Medium, size, color); }
        public static TextStyle SemiBold(float size, Color color, float spacing = 0) { return new TextStyle(Fonts.SemiBold, size, color, spacing); }
        public static TextStyle Bold(float size, Color color) { return new TextStyle(Fonts.Bold, size, color); }
        // titles/numbers are display type, always uppercase
        public static TextStyle Display(float size, Color color, float spacing = 14) { return new TextStyle(Fonts.Forum, size, color, spacing, upper: true); }

        /// <summary>
        /// One cache shared by every TextStyle and never trimmed. 64 is only the initial capacity.
        /// </summary>
        static readonly Dictionary<ShadowKey, Material> Shadows = new Dictionary<ShadowKey, Material>(64);
        /// <summary>
        /// The key stores the already mapped Y and Soft values rather than raw pixels. For example,
        /// with Size 16, offsets 2 and 3 both clamp to 1 and so share one material.
        /// </summary>
        struct ShadowKey : System.IEquatable<ShadowKey>
        {
            /// <summary>
            /// Holds the instance ID of the font's material, not the font asset itself.
            /// </summary>
            public int Font;
            public Color Color;
            public float Y;
            public float Soft;
            public float Dilate;
            /// <summary>
            /// Compares all five fields. Font and Color must both match for a cached material to be
            /// reused.
            /// </summary>
            public bool Equals(ShadowKey o) { return Font == o.Font && Color == o.Color && Y == o.Y && Soft == o.Soft && Dilate == o.Dilate; }
            public override bool Equals(object o) { return o is ShadowKey && Equals((ShadowKey)o); }
            /// <summary>
            /// Folds each field in with multiply-by-397 and XOR, then mixes Dilate in last, scaled
            /// by 31.
            /// </summary>
            public override int GetHashCode()
            { return (((Font * 397 ^ Color.GetHashCode()) * 397 ^ Y.GetHashCode()) * 397 ^ Soft.GetHashCode()) ^ (Dilate.GetHashCode() * 31); }
        }
        /// <summary>
        /// The shader property IDs are resolved once, when the type initialises, so Shadow sets the
        /// underlay values without passing strings each time.
        /// </summary>
        static readonly int UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        static readonly int UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        static readonly int UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        static readonly int UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        static readonly int UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");

        // The TMP Underlay: the SAME font material with underlay enabled - a soft
        // glyph-shaped shadow rendered beneath the glyph by the same shader.
        // Cached per font/colour/offset/blur/dilate.
        public TextStyle Shadow(Color color, float offsetY, float blur, float dilate = 0f)
        {
            // With Size 16, offsetY 1 gives 1/16*9.2 = 0.575, so Y = -0.575. Blur 2 gives 2/16*6 =
            // 0.75 softness. A negative offsetY clamps to 0, so the shadow can only sit below the
            // glyph.
            ShadowKey key = new ShadowKey
            {
                Font = Font.material.GetInstanceID(),
                Color = color,
                // the px offset and blur are mapped into the underlay's 0..1 material space
                Y = -Mathf.Clamp(offsetY / Size * 9.2f, 0f, 1f),
                Soft = Mathf.Clamp(blur / Size * 6f, 0f, 1f),
                Dilate = dilate
            };
            Material material;
            // Unity's bool conversion treats a destroyed Material as false, so a cached entry
            // whose material has been destroyed is rebuilt rather than returned.
            if (!Shadows.TryGetValue(key, out material) || !material)
            {
                // The copy starts from the font's own material, so the atlas and face settings
                // match and only the underlay values differ.
                material = new Material(Font.material);
                material.EnableKeyword("UNDERLAY_ON");
                material.SetColor(UnderlayColor, color);
                // The horizontal offset is always 0; only the vertical offset varies.
                material.SetFloat(UnderlayOffsetX, 0f);
                material.SetFloat(UnderlayOffsetY, key.Y);
                material.SetFloat(UnderlayDilate, dilate);
                material.SetFloat(UnderlaySoftness, key.Soft);
                // Writing by index replaces any stale entry for the same key.
                Shadows[key] = material;
            }
            // Returns this so a style can be built in one expression, such as TextStyle.Body(14,
            // c).Shadow(shadowColour, 1, 2).
            Material = material;
            return this;
        }

        // ascent/descent fractions of the em
        public float Asc { get { return Font.faceInfo.ascentLine / Font.faceInfo.pointSize; } }
        /// <summary>
        /// Asc and Desc are fractions of pointSize, and Desc negates descentLine so a descender
        /// below the baseline comes out positive. With Asc 0.8, Desc 0.2, lineHeight 1.3 and Size
        /// 20, Baseline gives (0.3*0.5+0.8)*20 = 19 and BaselineFromBottom gives (0.15+0.2)*20 = 7,
        /// which add up to the 26 label height.
        /// </summary>
        public float Desc { get { return -Font.faceInfo.descentLine / Font.faceInfo.pointSize; } }

        // the label baseline that places THIS face's glyph box centred in a label of
        // `lineHeight`, solved from the face that paints it
        public float Baseline(float lineHeight = 1.3f) { return ((lineHeight - Asc - Desc) * 0.5f + Asc) * Size; }
        // the same centring measured as a pad from the label's BOTTOM edge
        public float BaselineFromBottom(float lineHeight) { return ((lineHeight - Asc - Desc) * 0.5f + Desc) * Size; }
    }
}
