/*
 * Holds one shared TextStyle per text role in public static fields, all null until Init assigns
 * them. Init builds most of them from a TextStyle factory named for a weight (SemiBold, Bold,
 * Medium, Body, Display), a size and a Palette colour, sometimes adding a Shadow. The rest use the
 * five-argument constructor with an explicit Fonts member. Panels read the fields directly, so
 * Init must run before any of them is drawn, and a second call reassigns every field.
 */
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Theme
{
    // Named type styles shared across surfaces so a given role (status chip
    // text, key prompt, banner) looks the same in every panel. Built on first
    // use (fonts are not ready when the static constructor would run).
    public static class TextStyles
    {
        /// <summary>
        /// Every field here is assigned by Init; a style added to this list but not to Init stays
        /// null, and any panel reading it gets null.
        /// </summary>
        public static TextStyle SlotNum, SlotCount, SlotMax,
            Status, TaskTitle, TaskText, TaskCount, StatusTime, Biome, Wind, Compass,
            BadgeLight, BadgeDark, KeySmall, Hover, FoodTime, Hint, Key, Plus, Banner,
            Pickup, PickupName, PickupAmount, CardLabel, CardTitle, PanelTitle, PanelDesc,
            ReqName, ReqCount, ReqHave, Heading, ChipLabel, ChipValue, ChipMax,
            SegBtn, SegBtnHover, EqLabel, Legend, KeyTiny, HudPill,
            TipTitle, TipSub, TipRow, TipValue, TipSmall, TipWarn, TipFoot,
            CraftTitle, Tab, TabOn, RowName, RowSub, DetailName, DetailSub, Desc,
            StatLabel, StatValue, StatSmall, BtnText,
            CmpHead, CmpCur, CmpDelta, SearchText, Placeholder, EmptyTitle,
            TabLabel, MapTitle, MapSub, MapSubLabel, MapValue, ChipText, ChipCount,
            ToolLabel, PinLabel, ClusterCount, PinLabelBoss, BtnSmall, BtnSmallDark,
            DialogTitle, DialogRight, BtnDarkText,
            SkillName, SkillLevel, SkillNext, TextBody, TextTopic,
            CardName, CardDesc, ReqNameSmall, ReqCountSmall, ReqHaveSmall,
            HoverName, HoverAction, HoverKey,
            SlotQuality;

        /// <summary>
        /// Reads Fonts.SemiBold, Fonts.Regular and Fonts.Italic directly for the constructed
        /// styles, so it can only run once those are set. The order of the assignments does not
        /// matter, since no style refers to another.
        /// </summary>
        public static void Init()
        {
            SlotNum       = TextStyle.SemiBold(11, Palette.Brass75);
            // SlotCount and SlotQuality share the same black Shadow arguments, so the two slot
            // overlays keep one look.
            SlotCount     = TextStyle.Bold(13, Palette.Parchment).Shadow(Color.black, 1, 2, 0);
            SlotMax       = TextStyle.Medium(10, Palette.Ash);
            Status        = TextStyle.Body(15, Palette.Parchment);
            TaskTitle     = TextStyle.Display(15, Palette.Gold, 2);
            TaskText      = TextStyle.Body(14, Palette.Parchment);
            TaskCount     = TextStyle.SemiBold(13, Palette.Gold);
            StatusTime    = TextStyle.Body(13, Palette.Ash);
            Biome         = TextStyle.SemiBold(13, Palette.Parchment, 6);
            Wind          = TextStyle.Body(12, Palette.Linen);
            Compass       = TextStyle.Display(12, Palette.Gold, 0);
            // BadgeLight and BadgeDark share Display at size 16; only the light one carries a
            // shadow, in black at 60% opacity.
            BadgeLight    = TextStyle.Display(16, Color.white, 0)              .Shadow(new Color(0, 0, 0, .6f), 1, 1, 0);
            BadgeDark     = TextStyle.Display(16, Palette.AmberText);
            KeySmall      = TextStyle.Bold(11, Palette.Parchment);
            Hover         = TextStyle.Medium(15, Palette.Parchment);
            FoodTime      = TextStyle.Medium(11, Palette.Linen);
            // Hint and Plus carry identical Shadow arguments, so the two render with matching
            // shadows; change both together.
            Hint          = TextStyle.Body(14, Palette.Linen).Shadow(new Color(0, 0, 0, .95f), 1, 3, .25f);
            Key           = TextStyle.Bold(12, Palette.Parchment);
            Plus          = TextStyle.Body(14, Palette.Ash).Shadow(new Color(0, 0, 0, .95f), 1, 3, .25f);
            Banner        = TextStyle.Display(56, Palette.Gold, 14)            .Shadow(new Color(0, 0, 0, .85f), 2, 12, 0);
            Pickup        = TextStyle.Body(15, Palette.Linen);
            PickupName    = TextStyle.SemiBold(15, Palette.Parchment, 0);
            PickupAmount  = TextStyle.Bold(13, Palette.Moss);
            // CardLabel, EqLabel, HudPill, Desc, CmpHead and ToolLabel call the constructor with a
            // Fonts member, size, colour, a number and a flag instead of a factory; TextStyle
            // decides what the last two mean.
            CardLabel     = new TextStyle(Fonts.SemiBold, 11, Palette.Hex(0xB0924F), 18, true);
            CardTitle     = TextStyle.SemiBold(19, Palette.Parchment, 0);
            PanelTitle    = TextStyle.Display(20, Palette.Gold, 14);
            PanelDesc     = TextStyle.Body(14, Palette.Ash);
            ReqName       = TextStyle.Medium(14, Palette.Parchment);
            ReqCount      = TextStyle.Display(16, Palette.Gold, 0);
            ReqHave       = TextStyle.Body(12, Palette.Ash);
            Heading       = TextStyle.Display(18, Palette.Gold, 14);
            ChipLabel     = TextStyle.Body(12, Palette.Ash);
            ChipValue     = TextStyle.Display(15, Palette.Gold, 0);
            ChipMax       = TextStyle.Body(12, Palette.Ash);
            // SegBtn and SegBtnHover differ only in colour, so hovering does not change the
            // button's text size.
            SegBtn        = TextStyle.Medium(13, Palette.Linen);
            SegBtnHover   = TextStyle.Medium(13, Palette.Parchment);
            EqLabel       = new TextStyle(Fonts.Regular, 10, Palette.Ash, .4f, false);
            Legend        = TextStyle.Body(12, Palette.Ash);
            KeyTiny       = TextStyle.Bold(10, Palette.Parchment);
            HudPill       = new TextStyle(Fonts.SemiBold, 11, Palette.Brass, 1.1f, true);
            TipTitle      = TextStyle.Display(18, Palette.Gold, 6);
            TipSub        = TextStyle.Body(12, Palette.Ash);
            TipRow        = TextStyle.Body(13, Palette.Linen);
            TipValue      = TextStyle.SemiBold(13, Palette.Gold);
            TipSmall      = TextStyle.Body(11, Palette.Ash);
            // TipWarn, CardLabel, Desc, Placeholder, TabLabel and PinLabelBoss take inline
            // Palette.Hex colours rather than named Palette members, so recolouring the palette
            // does not reach them.
            TipWarn       = TextStyle.Body(12, Palette.Hex(0xE0B53F));
            TipFoot       = TextStyle.Body(12, Palette.Ash);
            CraftTitle    = TextStyle.Display(22, Palette.Gold, 14);
            // Tab and TabOn differ only in colour, Ash against Gold, so the selected tab keeps the
            // same size and width as the others.
            Tab           = TextStyle.Display(16, Palette.Ash, 14);
            TabOn         = TextStyle.Display(16, Palette.Gold, 14);
            RowName       = TextStyle.Medium(15, Palette.Parchment);
            RowSub        = TextStyle.Body(11, Palette.Ash);
            DetailName    = TextStyle.Display(22, Palette.Parchment, 8);
            DetailSub     = TextStyle.Body(13, Palette.Ash);
            Desc          = new TextStyle(Fonts.Italic, 14, Palette.Hex(0xC9BDA6), 0, false);
            StatLabel     = TextStyle.Body(13, Palette.Linen);
            StatValue     = TextStyle.SemiBold(13, Palette.Gold);
            StatSmall     = TextStyle.Body(11, Palette.Ash);
            BtnText       = TextStyle.Display(20, Palette.Ink, 14);
            CmpHead       = new TextStyle(Fonts.SemiBold, 11, Palette.Label, 12, true);
            CmpCur        = TextStyle.Body(13, Palette.Ash);
            CmpDelta      = TextStyle.SemiBold(11, Palette.Moss);
            SearchText    = TextStyle.Body(14, Palette.Parchment);
            Placeholder   = TextStyle.Body(14, Palette.Hex(0x8C8070));
            EmptyTitle    = TextStyle.Medium(15, Palette.Linen);
            TabLabel      = TextStyle.Medium(12, Palette.Hex(0xC9B892));
            MapTitle      = TextStyle.Display(15, Palette.Gold, 14);
            MapSub        = TextStyle.Body(13, Palette.Ash);
            MapSubLabel   = TextStyle.Body(12, Palette.Ash);
            MapValue      = TextStyle.SemiBold(14, Palette.Parchment, 0);
            ChipText      = TextStyle.Medium(13, Palette.Parchment);
            ChipCount     = TextStyle.SemiBold(13, Palette.Gold);
            ToolLabel     = new TextStyle(Fonts.SemiBold, 9, Palette.Label, 18, true);
            // PinLabelBoss matches PinLabel's third argument and Shadow but is two points larger
            // (14 against 12) and has its own colour.
            PinLabel      = TextStyle.Display(12, Color.white, 10)              .Shadow(new Color(0, 0, 0, .9f), 1, 4, 0);
            PinLabelBoss  = TextStyle.Display(14, Palette.Hex(0xF3C9BF), 10)    .Shadow(new Color(0, 0, 0, .9f), 1, 4, 0);
            ClusterCount  = TextStyle.Bold(13, Palette.Gold);
            // BtnSmall and BtnSmallDark, like BtnText and BtnDarkText, differ only in colour, Ink
            // against Parchment.
            BtnSmall      = TextStyle.Display(15, Palette.Ink, 12);
            BtnSmallDark  = TextStyle.Display(15, Palette.Parchment, 12);
            DialogTitle   = TextStyle.Display(24, Palette.Gold, 14);
            DialogRight   = TextStyle.Display(18, Palette.Gold, 6);
            BtnDarkText   = TextStyle.Display(20, Palette.Parchment, 14);
            SkillName     = TextStyle.Medium(18, Palette.Parchment);
            SkillLevel    = TextStyle.Display(28, Palette.Gold, 0);
            SkillNext     = TextStyle.Body(12, Palette.Ash);
            TextBody      = TextStyle.Body(15, Palette.Linen);
            TextTopic     = TextStyle.Display(20, Palette.Parchment, 8);
            CardName      = TextStyle.SemiBold(14, Palette.Parchment, 0);
            CardDesc      = TextStyle.Body(12, Palette.Ash);
            // Each Small requirement style sits just below its full-size counterpart: 13 against
            // 14 for ReqName, 14 against 16 for ReqCount and 11 against 12 for ReqHave.
            ReqNameSmall  = TextStyle.Medium(13, Palette.Parchment);
            ReqCountSmall = TextStyle.Display(14, Palette.Gold, 0);
            ReqHaveSmall  = TextStyle.Body(11, Palette.Ash);
            // HoverName and HoverAction share one Shadow in black at 85% opacity, the same opacity
            // Banner uses with other shadow arguments.
            HoverName     = TextStyle.SemiBold(16, Palette.Parchment, 0).Shadow(new Color(0, 0, 0, .85f), 1, 3, 0);
            HoverAction   = TextStyle.Body(14, Palette.Linen).Shadow(new Color(0, 0, 0, .85f), 1, 3, 0);
            HoverKey      = TextStyle.Bold(11, Palette.Parchment);
            SlotQuality   = TextStyle.Bold(11, Palette.Gold).Shadow(Color.black, 1, 2, 0);
        }
    }
}
