/*
 * Builds the rows of one settings tab, picked by a switch on the tab id, into the scrolling list's
 * content. Rows are appended top to bottom. Row helpers take the vertical cursor y by reference,
 * and the few labels made directly here advance it themselves by their height plus a gap. Most
 * rows bind a getter and setter pair on the Bindings singleton, a Plugin or Prefs config entry, or
 * OreScout, and many also get a predicate that gates them. A Why call with the matching reason
 * follows a gated row, and a Sub call sits just ahead of rows that hang off a parent switch. The
 * overview, add-ons, server and mods tabs are built by their own methods, and any id the switch
 * does not list falls through to the mods tab.
 */
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Map;
using LanlaNia.Mods;
using LanlaNia.Net;
using LanlaNia.Theme;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    partial class SettingsView
    {
        /// <summary>
        /// Appends every row of tab id below the current cursor. y arrives as the top of the free
        /// space and leaves as the bottom of the last row. Callers can therefore chain further
        /// content after it or size the list from it.
        /// </summary>
        private void BuildTab(int id, ref float y)
        {
            // _curTab and _curSec are written before any helper runs, so the helpers see which tab
            // they are building. _curSec starts at -1 because no Head has been called yet on this
            // tab.
            _curTab = id;
            _curSec = -1;
            // The gate, gate label and default reason are cleared here so a Sub or Why left from
            // the last tab built cannot attach to the first rows of this one.
            _gate = null;
            _gateLabel = null;
            _defWhy = null;
            // The Bindings instance is read once and used by every case below through b.
            Bindings b = Bindings.Instance;
            switch (id)
            {
                case TabGeneral:
                    // Head opens a section. The rows that follow belong to it until the next Head.
                    Head(Loc.SecLook, ref y);
                    // SliderRow takes its arguments in a fixed order: label, cursor, low and high
                    // ends of the track, formatter, getter, setter, usable predicate, a function
                    // giving the highest value allowed, and a flag. This row is the only one in
                    // the method that passes true for the flag.
                    SliderRow(
                        Loc.OptScale,
                        ref y,
                        0.5f,
                        2f,
                        b.FormatScale,
                        b.GetScale,
                        b.SetScale,
                        null,
                        null,
                        true);
                    // The formatter shows the scale as a percentage. A value of 1.234 becomes
                    // 123.4, which rounds to 123 and shows as "123%".
                    SliderRow(
                        Loc.OptModsScale,
                        ref y,
                        0.5f,
                        2.5f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        b.GetModsScale,
                        b.SetModsScale,
                        null,
                        null,
                        false);
                    // This row passes no formatter and no gate, and its track runs from 0 to 0.6.
                    SliderRow(
                        Loc.OptOpacity,
                        ref y,
                        0f,
                        0.6f,
                        null,
                        b.GetOpacity,
                        b.SetOpacity,
                        null,
                        null,
                        false);
                    // SwitchRow takes label, cursor, getter, setter, an unused-here slot passed as
                    // null, and the usable predicate. A null predicate leaves the switch ungated.
                    SwitchRow(Loc.OptModCursor, ref y, b.GetModCursor, b.SetModCursor, null, null);
                    // A size under 22 is stored as 0, the system cursor; others snap to a
                    // multiple of 4.
                    SliderRow(
                        Loc.OptCursorSize,
                        ref y,
                        20f,
                        64f,
                        b.FormatCursorSize,
                        b.GetCursorSize,
                        b.SetCursorSize,
                        b.CursorSizeUsable,
                        null,
                        false);
                    // The reason passed to Why is paired with the row just above it, so each Why
                    // call has to stay directly after the row it explains.
                    Why(b.CursorSizeWhy);
                    // SegRow maps label position to the stored index. Gradient is index 0 and
                    // outline is index 1, so reordering the array changes what each stored value
                    // means.
                    SegRow(Loc.OptRarityLook, ref y, new[] { Loc.RarityGradient, Loc.RarityOutline }, b.GetRarityLook, b.SetRarityLook);
                    // Sub is given the gradient predicate just before the two rows that only apply
                    // to that style.
                    Sub(b.RarityGradientOn);
                    // Height and strength only take effect with the gradient style, so both rows
                    // are gated on it.
                    SliderRow(
                        Loc.OptRarityHeight,
                        ref y,
                        0.2f,
                        1f,
                        b.FormatRarityHeight,
                        b.GetRarityHeight,
                        b.SetRarityHeight,
                        b.RarityHeightUsable,
                        null,
                        false);
                    Why(b.RarityHeightWhy);
                    SliderRow(
                        Loc.OptRarityStrength,
                        ref y,
                        0f,
                        2f,
                        b.FormatRarityStrength,
                        b.GetRarityStrength,
                        b.SetRarityStrength,
                        b.RarityStrengthUsable,
                        null,
                        false);
                    Why(b.RarityStrengthWhy);
                    // Hiding rarity names has no gate and stays live whatever rarity style is
                    // chosen.
                    SwitchRow(Loc.OptHideRarityNames, ref y, b.GetHideRarityNames, b.SetHideRarityNames, null, null);
                    Head(Loc.SecLayout, ref y);
                    // Centered windows are the switch the window gap slider further down depends
                    // on.
                    SwitchRow(Loc.OptCenterWindows, ref y, b.GetCenterWindows, b.SetCenterWindows, null, null);
                    SwitchRow(Loc.OptMenuClick, ref y, b.GetMenuClickClose, b.SetMenuClickClose, null, null);
                    // Three segments map to indices 0 to 2 in the order center, left, vanilla,
                    // matching what the layout getter and setter exchange.
                    SegRow(Loc.OptMainMenuLayout, ref y, new[] { Loc.MenuLayCenter, Loc.MenuLayLeft, Loc.MenuLayVanilla }, b.GetMainMenuLayout, b.SetMainMenuLayout);
                    // The logo switch and the middle switch below are each gated by their own
                    // Bindings predicate, and each is followed by its own reason.
                    SwitchRow(
                        Loc.OptMenuLogo,
                        ref y,
                        b.GetMenuLogo,
                        b.SetMenuLogo,
                        null,
                        b.MenuLogoUsable);
                    Why(b.MenuLogoWhy);
                    SwitchRow(
                        Loc.OptMenuMiddle,
                        ref y,
                        b.GetMenuMiddle,
                        b.SetMenuMiddle,
                        null,
                        b.MenuMiddleUsable);
                    Why(b.MenuMiddleWhy);
                    SwitchRow(Loc.OptMenuModExtras, ref y, b.GetMenuModExtras, b.SetMenuModExtras, null, null);
                    // The gap is stored in whole pixels, up to the inventory's widest gap. It is
                    // only live while windows are centered.
                    SliderRow(
                        Loc.OptWindowGap,
                        ref y,
                        0f,
                        200f,
                        b.FormatWindowGap,
                        b.GetWindowGap,
                        b.SetWindowGap,
                        b.WindowGapUsable,
                        b.WindowGapMax,
                        false);
                    // The gap slider's reason comes from Bindings, so the text shown for the
                    // inactive row is decided there and not here.
                    Why(b.WindowGapWhy);
                    break;
                case TabDebug:
                    // The debug switches carry no gates, so each is live on any server and in any
                    // mod setup.
                    Head(Loc.SecDebug, ref y);
                    SwitchRow(Loc.OptProfile, ref y, b.GetProfile, b.SetProfile, null, null);
                    SwitchRow(Loc.OptCellNumbers, ref y, b.GetCellNumbers, b.SetCellNumbers, null, null);
                    SwitchRow(Loc.OptDebugLog, ref y, b.GetDebugLog, b.SetDebugLog, null, null);
                    SwitchRow(Loc.OptNoCostStations, ref y, b.GetNoCostStations, b.SetNoCostStations, null, null);
                    // The fault log, where the fault badge's click leads.
                    Head(Loc.SecFaults, ref y);
                    // The fault log is a single rich-text label made here rather than through a
                    // row helper. It needs its own style and its own cursor step.
                    TextStyle logStyle = TextStyle.Body(15f, Palette.Linen);
                    // The label is placed at y plus the style's baseline offset for a 1.3 line
                    // height, and spans the full inner width of the list.
                    TextMeshProUGUI faults = LanlaNia.Components.Ui.Label(_list.Content, "faults", logStyle, 0f, 0f, y + logStyle.Baseline(1.3f), _innerW, TextAlignmentOptions.TopLeft);
                    // richText lets markup in the returned log text show as formatting rather than
                    // as literal tags.
                    faults.richText = true;
                    faults.text = LanlaNia.Hud.FaultBadge.Short(50);
                    // The cursor moves past the label's preferred height, the height its full text
                    // needs, plus an 8-pixel gap. A long log therefore pushes later content down
                    // rather than overlapping it.
                    y += faults.preferredHeight + 8f;
                    break;
                case TabLanguage:
                    Head(Loc.SecLanguage, ref y);
                    var langs = Loc.Langs;
                    // Both arrays have one slot more than the language list, because slot 0 holds
                    // the Auto chip. flags[0] is left null since Auto has no flag.
                    var flags = new Sprite[langs.Count + 1];
                    var names = new string[langs.Count + 1];
                    names[0] = Loc.LangAuto;
                    for (int i = 0; i < langs.Count; i++)
                    {
                        // Each language is shifted one slot up. With three languages, language 0
                        // fills slot 1 and language 2 fills slot 3, and the arrays have four
                        // entries.
                        flags[i + 1] = langs[i].Flag;
                        names[i + 1] = langs[i].Name;
                    }

                    // Chip i stands for language i - 1. The Auto chip at index 0 stores an empty
                    // code.
                    _langBar = new ChipBar(_list.Content, "lang", flags, false, b.SetLanguage);
                    // The bar is capped at the list's inner width, so its chips have to fit in the
                    // same width as the other rows.
                    _langBar.MaxWidth = _innerW;
                    _langBar.SetLabels(names);
                    // y grows downward from the top of the content, while anchored positions grow
                    // upward, so the position is negated. The extra 4 pixels sit the bar slightly
                    // below the cursor.
                    _langBar.Root.anchoredPosition = new Vector2(0f, -(y + 4f));
                    // The cursor moves by the bar's own height plus 16 pixels. A bar whose chips
                    // wrap onto more lines therefore takes more room.
                    y += _langBar.Height + 16f;
                    TextStyle style = TextStyle.Body(15f, Palette.Linen);
                    // The info label is left empty here. Its text is set later, elsewhere, keyed
                    // on _langInfoOn.
                    _langInfo = LanlaNia.Components.Ui.Label(_list.Content, "langinfo", style, 0f, 0f, y + style.Baseline(1.3f), _innerW, TextAlignmentOptions.TopLeft);
                    _langInfo.richText = true;
                    // -2 is lower than every language index, which starts at -1 for no current
                    // language. It therefore matches no selection.
                    _langInfoOn = -2;
                    // The info label reserves one line: the style size times the 1.3 line height,
                    // plus 8 pixels. At size 15 that is 19.5 + 8 = 27.5 pixels.
                    y += style.Size * 1.3f + 8f;
                    break;
                case TabHud:
                    Head(Loc.SecHudLayout, ref y);
                    // ButtonRow takes a label, a button caption, the cursor and the action run on
                    // click, here OpenHudEditor.
                    ButtonRow(Loc.OptHudEdit, Loc.HudEditBtn, ref y, OpenHudEditor);
                    Head(Loc.SecHudSlots, ref y);
                    // Free is passed as a method group and used as the gate. WhyEaqs gives the
                    // reason shown while it is false.
                    SwitchRow(Loc.OptQuickSlots, ref y, b.GetHudQuickSlots, b.SetHudQuickSlots, null, Free);
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptActionSlots, ref y, b.GetHudActionSlots, b.SetHudActionSlots, null, b.HudActionSlotsUsable);
                    Why(b.HudActionSlotsWhy);
                    SwitchRow(Loc.OptHideEmpty, ref y, b.GetHudHideEmpty, b.SetHudHideEmpty, null, null);
                    // The hide-empty switch has no gate of its own, but its reason is still
                    // registered.
                    Why(b.HudHideEmptyWhy);
                    SwitchRow(Loc.OptRadialSlots, ref y, b.GetRadialSlots, b.SetRadialSlots, null, b.RadialSlotsUsable);
                    Why(b.RadialSlotsWhy);
                    Head(Loc.SecHudStatus, ref y);
                    SwitchRow(Loc.OptStatusRight, ref y, b.GetStatusRight, b.SetStatusRight, null, null);
                    SwitchRow(Loc.OptStatusSplit, ref y, b.GetStatusSplit, b.SetStatusSplit, null, null);
                    // Timer placement is indexed 0 mixed, 1 top, 2 bottom, in array order.
                    SegRow(Loc.OptStatusTimers, ref y, new[] { Loc.TimersMixed, Loc.TimersTop, Loc.TimersBottom }, b.GetStatusTimers, b.SetStatusTimers);
                    SwitchRow(Loc.OptStatusIcons, ref y, b.GetStatusIcons, b.SetStatusIcons, null, null);
                    // Icon names, the icon size and the icon direction below are each gated by a
                    // Bindings predicate, paired with the reason that follows.
                    SwitchRow(Loc.OptStatusIconNames, ref y, b.GetStatusIconNames, b.SetStatusIconNames, null, b.StatusIconNamesUsable);
                    Why(b.StatusIconNamesWhy);
                    // The icon size is whole pixels, only live while status icons are on.
                    SliderRow(
                        Loc.OptStatusIconSize,
                        ref y,
                        20f,
                        72f,
                        b.FormatStatusIconSize,
                        b.GetStatusIconSize,
                        b.SetStatusIconSize,
                        b.StatusIconSizeUsable,
                        null,
                        false);
                    Why(b.StatusIconSizeWhy);
                    // Column is 0 and row is 1.
                    SegRow(
                        Loc.OptStatusIconDir,
                        ref y,
                        new[] { Loc.DirColumn, Loc.DirRow },
                        b.GetStatusIconsWide,
                        b.SetStatusIconsWide,
                        b.StatusIconsWideUsable);
                    Why(b.StatusIconsWideWhy);
                    SwitchRow(Loc.OptHealthCapacity, ref y, b.GetHealthCapacity, b.SetHealthCapacity, null, null);
                    SwitchRow(Loc.OptHealthKeepSpace, ref y, b.GetHealthKeepSpace, b.SetHealthKeepSpace, null, b.HealthKeepSpaceUsable);
                    // The keep-space switch is explained by naming the health capacity option, the
                    // row just above it.
                    Why(() => Need(Loc.OptHealthCapacity));
                    SwitchRow(Loc.OptStaminaCapacity, ref y, b.GetStaminaCapacity, b.SetStaminaCapacity, null, null);
                    SwitchRow(Loc.OptEitrCapacity, ref y, b.GetEitrCapacity, b.SetEitrCapacity, null, null);
                    // The edge style: 0 off, 1 shadow, 2 outline.
                    SegRow(Loc.OptTextEdge, ref y, new[] { Loc.TextEdgeOff, Loc.TextEdgeShadow, Loc.TextEdgeOutline }, b.GetTextEdge, b.SetTextEdge);
                    SliderRow(
                        Loc.OptTextEdgeSize,
                        ref y,
                        0.5f,
                        2f,
                        b.FormatTextEdgeSize,
                        b.GetTextEdgeSize,
                        b.SetTextEdgeSize,
                        b.TextEdgeSizeUsable,
                        null,
                        false);
                    Why(b.TextEdgeSizeWhy);
                    SliderRow(
                        Loc.OptTextEdgeAlpha,
                        ref y,
                        0.3f,
                        1f,
                        b.FormatTextEdgeAlpha,
                        b.GetTextEdgeAlpha,
                        b.SetTextEdgeAlpha,
                        b.TextEdgeAlphaUsable,
                        null,
                        false);
                    Why(b.TextEdgeAlphaWhy);
                    // Window text edges have a separate switch, gated and explained through
                    // Bindings.
                    SwitchRow(Loc.OptTextEdgeWindows, ref y, b.GetWindowTextEdge, b.SetWindowTextEdge, null, b.WindowTextEdgeUsable);
                    Why(b.WindowTextEdgeWhy);
                    SwitchRow(Loc.OptAlertFlash, ref y, b.GetAlertFlash, b.SetAlertFlash, null, null);
                    Head(Loc.SecHudPanels, ref y);
                    SwitchRow(Loc.OptHoverPanel, ref y, b.GetHoverPanel, b.SetHoverPanel, null, null);
                    // The builder look offers three segments: game, mod and off. Unlike the timer
                    // style below it, it is gated.
                    SegRow(Loc.OptBuilderLook, ref y, new[] { Loc.BuilderGame, Loc.BuilderMod, Loc.BuilderOff }, b.GetBuilderLook, b.SetBuilderLook, b.BuilderLookUsable);
                    Why(b.BuilderLookWhy);
                    SegRow(Loc.OptTimerStyle, ref y, new[] { Loc.TimerBoth, Loc.TimerTime, Loc.TimerPct, Loc.TimerPctFirst }, b.GetTimerStyle, b.SetTimerStyle);
                    SwitchRow(Loc.OptHideMinimap, ref y, b.GetHideMinimap, b.SetHideMinimap, null, null);
                    Head(Loc.SecHudBosses, ref y);
                    // Boss health values are gated on a Bindings predicate but share WhyPolicy as
                    // their reason, like the other server-limited rows in this tab.
                    SegRow(Loc.OptBossHealth, ref y, new[] { Loc.BossHpHidden, Loc.BossHpValues, Loc.BossHpPercent }, b.GetBossHealth, b.SetBossHealth, b.BossHealthUsable);
                    // WhyPolicy is reused as the reason wherever the gate depends on what the
                    // server allows.
                    Why(WhyPolicy);
                    // A write stores a whole star count.
                    SliderRow(
                        Loc.OptMaxStars,
                        ref y,
                        1f,
                        8f,
                        b.FormatBossMaxStars,
                        b.GetBossMaxStars,
                        b.SetBossMaxStars,
                        null,
                        null,
                        false);
                    Head(Loc.SecHudEnemies, ref y);
                    SwitchRow(Loc.OptTargetHealth, ref y, b.GetTargetHealth, b.SetTargetHealth, null, b.TargetHealthUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptEnemyNames, ref y, b.GetEnemyNames, b.SetEnemyNames, null, null);
                    SliderRow(
                        Loc.OptEnemyNameScale,
                        ref y,
                        0.6f,
                        2f,
                        b.FormatEnemyNameScale,
                        b.GetEnemyNameScale,
                        b.SetEnemyNameScale,
                        null,
                        null,
                        false);
                    SwitchRow(Loc.OptEnemyNameBack, ref y, b.GetEnemyNameBack, b.SetEnemyNameBack, null, b.EnemyNameBackUsable);
                    Why(b.EnemyNameBackWhy);
                    SwitchRow(Loc.OptEnemyNameDecor, ref y, b.GetEnemyNameDecor, b.SetEnemyNameDecor, null, b.EnemyNameDecorUsable);
                    Why(b.EnemyNameDecorWhy);
                    // Enemy health reuses the three boss health labels, so both segment rows give
                    // index 0 as hidden, 1 as values and 2 as percent.
                    SegRow(Loc.OptEnemyHealth, ref y, new[] { Loc.BossHpHidden, Loc.BossHpValues, Loc.BossHpPercent }, b.GetEnemyHealth, b.SetEnemyHealth, b.EnemyHealthUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptHealthInside, ref y, b.GetHealthInside, b.SetHealthInside, null, null);
                    SwitchRow(Loc.OptEnemyCompact, ref y, b.GetEnemyCompact, b.SetEnemyCompact, null, null);
                    // This second star slider binds the enemy star count, under the enemies
                    // heading.
                    SliderRow(
                        Loc.OptMaxStars,
                        ref y,
                        1f,
                        8f,
                        b.FormatMaxStars,
                        b.GetMaxStars,
                        b.SetMaxStars,
                        null,
                        null,
                        false);
                    // Star alignment is indexed 0 left, 1 center, 2 right.
                    SegRow(Loc.OptStarAlign, ref y, new[] { Loc.AlignLeft, Loc.AlignCenter, Loc.AlignRight }, b.GetEnemyStarAlign, b.SetEnemyStarAlign);
                    SwitchRow(Loc.OptPlayerBars, ref y, b.GetPlayerBars, b.SetPlayerBars, null, null);
                    // Sub is given the PvP colors predicate just before the PvP color switch.
                    Sub(b.PlayerPvpColorsUsable);
                    SwitchRow(Loc.OptPlayerPvp, ref y, b.GetPlayerPvpColors, b.SetPlayerPvpColors, null, null);
                    Head(Loc.SecNotices, ref y);
                    // The notice style is a ChoiceRow with three options, capsule, feed and line,
                    // at indices 0 to 2.
                    ChoiceRow(Loc.OptNotices, ref y, new[] { Loc.NoticeCapsule, Loc.NoticeFeed, Loc.NoticeLine }, b.GetNotices, b.SetNotices);
                    // Shared by every list-style notice row. The single line has no list, so
                    // count, hold time and the filters go inactive with it.
                    Func<bool> nListOn = b.NoticeMaxUsable;
                    // The stored count is a whole number.
                    SliderRow(
                        Loc.OptNoticeMax,
                        ref y,
                        1f,
                        10f,
                        b.FormatNoticeMax,
                        b.GetNoticeMax,
                        b.SetNoticeMax,
                        nListOn,
                        null,
                        false);
                    // The hold time is stored in half seconds. 4.6 stores 4.5.
                    SliderRow(
                        Loc.OptNoticeHold,
                        ref y,
                        1f,
                        10f,
                        b.FormatNoticeHold,
                        b.GetNoticeHold,
                        b.SetNoticeHold,
                        nListOn,
                        null,
                        false);
                    // The three filter switches and the center-to-feed switch all reuse nListOn as
                    // their gate.
                    SwitchRow(Loc.OptNoticeSkills, ref y, b.GetNoticeSkills, b.SetNoticeSkills, null, nListOn);
                    SwitchRow(Loc.OptNoticeStates, ref y, b.GetNoticeStates, b.SetNoticeStates, null, nListOn);
                    SwitchRow(Loc.OptNoticeUnlocks, ref y, b.GetNoticeUnlocks, b.SetNoticeUnlocks, null, nListOn);
                    SwitchRow(Loc.OptCenterToFeed, ref y, b.GetCenterToFeed, b.SetCenterToFeed, null, nListOn);
                    Head(Loc.SecChat, ref y);
                    SwitchRow(Loc.OptChatStyle, ref y, b.GetChatStyle, b.SetChatStyle, null, null);
                    // Sub receives the chat style predicate ahead of the chat line count and the
                    // chat cursor rows.
                    Sub(b.ChatStyleOn);
                    // Chat lines are whole lines and only apply with the mod chat style.
                    SliderRow(
                        Loc.OptChatLines,
                        ref y,
                        4f,
                        30f,
                        b.FormatChatLines,
                        b.GetChatLines,
                        b.SetChatLines,
                        b.ChatLinesUsable,
                        null,
                        false);
                    Why(b.ChatLinesWhy);
                    SwitchRow(Loc.OptChatCursor, ref y, b.GetChatCursor, b.SetChatCursor, null, b.ChatCursorUsable);
                    Why(b.ChatCursorWhy);
                    Head(Loc.SecHud, ref y);
                    // HUD elements get a row each, in the order of Prefs.All.
                    foreach (Prefs.Elem pref in Prefs.All)
                    {
                        // An element is shown here only if it is both a HUD element and currently
                        // available. The rest are left out of this tab.
                        if (pref.Hud && pref.Available)
                            ElemRow(pref, ref y);
                    }
                    break;
                case TabWindows:
                    Head(Loc.SecWindows, ref y);
                    // Hiding the HUD on tab and opening the chest with tab are plain switches,
                    // listed ahead of the window elements.
                    SwitchRow(Loc.OptTabHideHud, ref y, b.GetTabHideHud, b.SetTabHideHud, null, null);
                    SwitchRow(Loc.OptChestWithTab, ref y, b.GetChestWithTab, b.SetChestWithTab, null, null);
                    foreach (Prefs.Elem pref in Prefs.All)
                    {
                        // Every element not marked as HUD gets a row here, in the order of
                        // Prefs.All, with no availability check.
                        if (!pref.Hud)
                            ElemRow(pref, ref y);
                    }
                    break;
                case TabMap:
                    Head(Loc.SecMapPart, ref y);
                    // Map zoom style is a ChoiceRow with smooth, fast and instant at indices 0 to
                    // 2.
                    ChoiceRow(Loc.OptMapZoom, ref y, new[] { Loc.ZoomSmooth, Loc.ZoomFast, Loc.ZoomInstant }, b.GetMapZoom, b.SetMapZoom);
                    // Zoom is snapped to halves before storing. 1.7 becomes 3.4, rounds to 3,
                    // and is stored as 1.5 and shown as "×1.5".
                    SliderRow(Loc.OptMapZoomIn, ref y, 1f, 4f, b.FormatMapZoomIn, b.GetMapZoomIn, b.SetMapZoomIn, null, null, false);
                    // Ping time is stored in whole seconds.
                    SliderRow(Loc.OptPingTime, ref y, 5f, 30f, b.FormatPingTime, b.GetPingTime, b.SetPingTime, null, null, false);
                    Head(Loc.SecMapPins, ref y);
                    // Pin style is indexed 0 icon and 1 plate.
                    SegRow(Loc.OptMapPinStyle, ref y, new[] { Loc.PinStyleIcon, Loc.PinStylePlate }, b.GetMapPinStyle, b.SetMapPinStyle);
                    SliderRow(Loc.OptMapPinScale, ref y, 0.5f, 1.5f, b.FormatMapPinScale, b.GetMapPinScale, b.SetMapPinScale, null, null, false);
                    SliderRow(Loc.OptMapNameScale, ref y, 0.5f, 1.5f, b.FormatMapNameScale, b.GetMapNameScale, b.SetMapNameScale, null, null, false);
                    SwitchRow(Loc.OptMapClusters, ref y, b.GetMapClusters, b.SetMapClusters, null, null);
                    SwitchRow(Loc.OptMapNameOverlap, ref y, b.GetMapNameOverlap, b.SetMapNameOverlap, null, null);
                    // Ships, carts and portals each have their own server-driven gate and share
                    // the policy reason.
                    SwitchRow(Loc.OptMapShips, ref y, b.GetMapShips, b.SetMapShips, null, b.MapShipsUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapCarts, ref y, b.GetMapCarts, b.SetMapCarts, null, b.MapCartsUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapPortals, ref y, b.GetMapPortals, b.SetMapPortals, null, b.MapPortalsUsable);
                    Why(WhyPolicy);
                    // Portal links have their own reason from Bindings, rather than the shared
                    // policy reason, since their gate can fail for a local cause too.
                    SwitchRow(Loc.OptMapPortalLinks, ref y, b.GetMapPortalLinks, b.SetMapPortalLinks, null, b.MapPortalLinksUsable);
                    Why(b.MapPortalLinksWhy);
                    // Link time is stored as whole seconds, gated on portals and their links.
                    SliderRow(
                        Loc.OptMapPortalLinkTime,
                        ref y,
                        1f,
                        15f,
                        b.FormatMapPortalLinkTime,
                        b.GetMapPortalLinkTime,
                        b.SetMapPortalLinkTime,
                        b.MapPortalLinkTimeUsable,
                        null,
                        false);
                    Why(b.MapPortalLinkTimeWhy);
                    Head(Loc.SecMapOre, ref y);
                    SwitchRow(Loc.OptOreDetect, ref y, b.GetOreDetect, b.SetOreDetect, null, b.OreDetectUsable);
                    Why(WhyPolicy);
                    // One predicate is shared by the radius, every ore type switch and the pin,
                    // ping and update switches. When ore detection is off, that whole block goes
                    // inactive as one.
                    Func<bool> fPingOn = b.OreRadiusUsable;
                    // The radius is stored in whole metres, up to the server's ore range.
                    SliderRow(Loc.OptOreRadius, ref y, 10f, 60f, b.FormatOreRadius, b.GetOreRadius, b.SetOreRadius, fPingOn, b.OreRadiusMax, false);
                    Why(b.OreRadiusWhy);
                    // Each entry of OreScout.Types is read as a key at index 0 and an optional
                    // item name at index 1.
                    foreach (string[] kv in OreScout.Types)
                    {
                        string key = kv[0];
                        // A non-null name is localized as an item. Otherwise the key "dungeon"
                        // gets the dungeon label and any other key gets the generic one.
                        string label = kv[1] != null ? Loc.Item(kv[1]) : key == "dungeon" ? Loc.OreDungeon : Loc.OreOther;
                        // The switch reads and writes the ore's place in the skip list.
                        SwitchRow(label, ref y, () => OreScout.Wanted(key), v => OreScout.Want(key, v), null, fPingOn);
                    }
                    SwitchRow(Loc.OptOrePin, ref y, b.GetOrePin, b.SetOrePin, null, fPingOn);
                    SwitchRow(Loc.OptOrePing, ref y, b.GetOrePing, b.SetOrePing, null, fPingOn);
                    SwitchRow(Loc.OptOreUpdate, ref y, b.GetOreUpdate, b.SetOreUpdate, null, fPingOn);
                    // The threshold is a whole percentage, live while ore updates are on.
                    SliderRow(Loc.OptOreThreshold, ref y, 0f, 50f, b.FormatOreThreshold, b.GetOreThreshold, b.SetOreThreshold, b.OreThresholdUsable, null, false);
                    Why(b.OreThresholdWhy);
                    Head(Loc.SecMapCoords, ref y);
                    // The three coordinate switches are each gated by their own predicate, all
                    // explained with the shared policy reason.
                    SwitchRow(Loc.OptMapCoords, ref y, b.GetMapCoords, b.SetMapCoords, null, b.MapCoordsUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapPlayerCoords, ref y, b.GetMapPlayerCoords, b.SetMapPlayerCoords, null, b.MapPlayerCoordsUsable);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMinimapCoords, ref y, b.GetMinimapCoords, b.SetMinimapCoords, null, b.MinimapCoordsUsable);
                    Why(WhyPolicy);
                    Head(Loc.SecMinimap, ref y);
                    // The segment index is cast straight to and from MinimapLook, so the four
                    // labels follow the enum's order.
                    SegRow(Loc.OptMinimapShape, ref y, new[] { Loc.ShapeRound, Loc.ShapeSquare, Loc.ShapeSoft, Loc.ShapeSharp }, () => (int)Plugin.MinimapShape.Value, v => Plugin.MinimapShape.Value = (Plugin.MinimapLook)v);
                    // From here the minimap and compass rows bind Plugin config entries directly
                    // through lambdas instead of going through Bindings.
                    SwitchRow(Loc.OptWindRelative, ref y, () => Plugin.WindRelative.Value, v => Plugin.WindRelative.Value = v, null, null);
                    SwitchRow(Loc.OptMinimapCone, ref y, () => Plugin.MinimapCone.Value, v => Plugin.MinimapCone.Value = v, null, null);
                    SwitchRow(Loc.OptMapCone, ref y, () => Plugin.MapCone.Value, v => Plugin.MapCone.Value = v, null, null);
                    SwitchRow(Loc.OptMarkerByView, ref y, () => Plugin.MarkerByView.Value, v => Plugin.MarkerByView.Value = v, null, null);
                    // The clock setting casts index 0 off, 1 for 24-hour, 2 for 12-hour to and
                    // from ClockMode, so the labels must follow that enum's order.
                    SegRow(Loc.OptRealClock, ref y, new[] { Loc.ClockOff, Loc.Clock24, Loc.Clock12 }, () => (int)Plugin.RealClock.Value, v => Plugin.RealClock.Value = (Plugin.ClockMode)v, null);
                    // The animation index is cast to MinimapMotion in the order iris, fade, slide.
                    SegRow(Loc.OptMinimapAnim, ref y, new[] { Loc.AnimIris, Loc.AnimFade, Loc.AnimSlide }, () => (int)Plugin.MinimapAnim.Value, v => Plugin.MinimapAnim.Value = (Plugin.MinimapMotion)v, null);
                    Head(Loc.SecCompass, ref y);
                    // Compass pins cast 0 all, 1 marked, 2 none to and from PinMode.
                    ChoiceRow(Loc.OptCompassPins, ref y, new[] { Loc.PinsAll, Loc.PinsMarked, Loc.PinsNone }, () => (int)Plugin.CompassPins.Value, v => Plugin.CompassPins.Value = (Plugin.PinMode)v);
                    SwitchRow(Loc.OptCompassNames, ref y, () => Plugin.CompassNames.Value, v => Plugin.CompassNames.Value = v, null, null);
                    SwitchRow(Loc.OptCompassChecked, ref y, () => Plugin.CompassChecked.Value, v => Plugin.CompassChecked.Value = v, null, null);
                    // The range is shown and stored in whole metres, clamped on both read and
                    // write. A drag to 2999.6 rounds to 3000, and the getter clamps a stored value
                    // outside 100 to 3000 back onto the track.
                    SliderRow(Loc.OptCompassRange, ref y, 100f, 3000f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp((float)Plugin.CompassRange.Value, 100f, 3000f), v => Plugin.CompassRange.Value = Mathf.Clamp(Mathf.RoundToInt(v), 100, 3000), null, null, false);
                    // Pin size snaps to twentieths, both for display and storage. A value of 1.23
                    // becomes 24.6, rounds to 25, divides back to 1.25 and shows as "1.25 x".
                    SliderRow(Loc.OptCompassPinSize, ref y, 0.6f, 2.5f, v => (Mathf.RoundToInt(v * 20f) / 20f).ToString("0.00") + " x", () => Mathf.Clamp(Plugin.CompassPinSize.Value, 0.6f, 2.5f), v => Plugin.CompassPinSize.Value = Mathf.Clamp(Mathf.RoundToInt(v * 20f) / 20f, 0.6f, 2.5f), null, null, false);
                    SwitchRow(Loc.OptCompassPinGrow, ref y, () => Plugin.CompassPinGrow.Value, v => Plugin.CompassPinGrow.Value = v, null, null);
                    break;
                case TabOverview:
                    OverviewTab(ref y);
                    break;
                case TabInventory:
                    // PolicyNote opens each tab whose rows depend on server policy: this one and
                    // the chest, automation and crafting tabs.
                    PolicyNote(ref y);
                    Head(Loc.SecInvSlots, ref y);
                    // The main inventory's slot count, 32..64, up to the server's limit, adjustable
                    // only while the mod draws the rows. The note says who owns them otherwise.
                    SliderRow(Loc.OptRows, ref y, 32f, 64f, v => Loc.SlotsCount(Mathf.RoundToInt(v)), () => Prefs.Slots.Value, v => Prefs.Slots.Value = Mathf.Clamp(Mathf.RoundToInt(v), 32, 64), OwnRows, () => Policy.MaxSlots, false);
                    Why(WhyRows);
                    // Quick slot count is clamped to 0..6. Its note names the owner of the slots
                    // while they are not the mod's.
                    SliderRow(Loc.OptQuickCount, ref y, 0f, 6f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.QuickSlotCount.Value, 0, 6), v => Plugin.QuickSlotCount.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 6), () => OwnQuick(), () => Plugin.QuickKeys.Length, false);
                    Why(WhyRows);
                    // Action slots mirror quick slots, capped at the length of ActionKeys and
                    // gated on Own rather than OwnQuick.
                    SliderRow(Loc.OptActionCount, ref y, 0f, 6f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.ActionSlotCount.Value, 0, 6), v => Plugin.ActionSlotCount.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 6), () => Own(), () => Plugin.ActionKeys.Length, false);
                    Why(WhyModel);
                    // Key slots clamp to 0..2, live while the mod draws the rows and the server
                    // allows them.
                    SliderRow(Loc.OptKeySlots, ref y, 0f, 2f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.KeySlotCount.Value, 0, 2), v => Plugin.KeySlotCount.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 2), () => Own() && Policy.CanKeySlots, () => 2f, false);
                    // The reason checks ownership first. If the mod does not own the rows, the
                    // model reason is shown. If it does, the gate can only have failed on policy,
                    // so the policy reason is shown.
                    Why(() => !Own() ? WhyModel() : WhyPolicy());
                    // The wallet switch follows the same two conditions as the key slots.
                    SwitchRow(Loc.OptWallet, ref y, () => Plugin.Wallet.Value, v => Plugin.Wallet.Value = v, null, () => Own() && Policy.CanWallet);
                    Why(() => !Own() ? WhyModel() : WhyPolicy());
                    // The stored coin mode is clamped to 0..3 before it becomes a segment index,
                    // so a value outside that range selects the nearest end segment.
                    SegRow(Loc.OptCoinWeight, ref y, CoinOptions(), () => Mathf.Clamp((int)Plugin.CoinWeight.Value, 0, 3), i => Plugin.CoinWeight.Value = (Plugin.CoinMode)i, () => Policy.CanCoinWeight);
                    Why(WhyPolicy);
                    // Stack max is gated on Free and explained with the same reason as the other
                    // rows that depend on it.
                    SwitchRow(Loc.OptStackMax, ref y, () => Plugin.StackMax.Value, v => Plugin.StackMax.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // The mod slot section is opened only when at least one of these mods is
                    // active, so no empty heading appears.
                    if (Backpacks.On || Quiver.On || Bbh.On || Rings.On || Jewels.On)
                    {
                        Head(Loc.SecInvModSlots, ref y);
                        if (Backpacks.On)
                        {
                            SwitchRow(Loc.OptSlotBackpack, ref y, () => Plugin.SlotBackpack.Value, v => Plugin.SlotBackpack.Value = v, null, null);
                            // The backpack click choice is indexed 0 move and 1 drop, cast to and
                            // from BackpackClick.
                            SegRow(Loc.OptBackpackClick, ref y, new[] { Loc.BackpackClickMove, Loc.BackpackClickDrop }, () => (int)Plugin.BackpackCtrlClick.Value, v => Plugin.BackpackCtrlClick.Value = (Plugin.BackpackClick)v);
                        }

                        // Either archery mod brings up the same pair of quiver rows.
                        if (Quiver.On || Bbh.On)
                        {
                            SwitchRow(Loc.OptSlotQuiver, ref y, () => Plugin.SlotQuiver.Value, v => Plugin.SlotQuiver.Value = v, null, null);
                            // The HUD quiver switch reads on if either entry is on, and any write
                            // sets both. With only one entry on, the switch shows on, and
                            // switching it off clears both.
                            SwitchRow(Loc.OptHudQuiver, ref y, () => Plugin.HudQuiver.Value || Plugin.HudBbhQuiver.Value, v => { Plugin.HudQuiver.Value = v; Plugin.HudBbhQuiver.Value = v; }, null, null);
                        }

                        // Rings get one slot switch, while jewels get two, neck and finger.
                        if (Rings.On)
                            SwitchRow(Loc.OptSlotRings, ref y, () => Plugin.SlotRings.Value, v => Plugin.SlotRings.Value = v, null, null);
                        if (Jewels.On)
                        {
                            SwitchRow(Loc.OptSlotNeck, ref y, () => Plugin.SlotNeck.Value, v => Plugin.SlotNeck.Value = v, null, null);
                            SwitchRow(Loc.OptSlotFinger, ref y, () => Plugin.SlotFinger.Value, v => Plugin.SlotFinger.Value = v, null, null);
                        }
                    }

                    Head(Loc.SecHotbar, ref y);
                    SwitchRow(Loc.OptSortHotbar, ref y, () => Plugin.SortHotbar.Value, v => Plugin.SortHotbar.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptTransferHotbar, ref y, () => Plugin.TransferHotbar.Value, v => Plugin.TransferHotbar.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptTransferQuick, ref y, () => Plugin.TransferQuick.Value, v => Plugin.TransferQuick.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    Head(Loc.SecInvLook, ref y);
                    SwitchRow(Loc.OptSlotKeys, ref y, () => Plugin.SlotKeys.Value, v => Plugin.SlotKeys.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptSlotLabels, ref y, () => Plugin.SlotLabels.Value, v => Plugin.SlotLabels.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptEquipment, ref y, () => Plugin.Equipment.Value, v => Plugin.Equipment.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // The index is cast straight to and from ModSlotPlace, so the three labels
                    // (the slot's own place, row, doll) follow the enum's order.
                    ChoiceRow(Loc.OptModSlotsPlace, ref y, new[] { Loc.ModPlaceMod, Loc.ModPlaceRow, Loc.ModPlaceDoll }, () => (int)Plugin.ModSlotsPlace.Value, v => Plugin.ModSlotsPlace.Value = (Plugin.ModSlotPlace)v);
                    SwitchRow(Loc.OptWeightMax, ref y, () => Plugin.WeightMax.Value, v => Plugin.WeightMax.Value = v, null, null);
                    // Use-on-target is live only while ZenUse is not active, and its reason is a
                    // fixed localized string.
                    SwitchRow(Loc.OptUseOnTarget, ref y, () => Plugin.UseOnTarget.Value, v => Plugin.UseOnTarget.Value = v, null, () => !ZenUse.On);
                    Why(() => Loc.WhyZenUse);
                    Head(Loc.SecInvTooltips, ref y);
                    SwitchRow(Loc.OptTipKeys, ref y, () => Plugin.TooltipKeys.Value, v => Plugin.TooltipKeys.Value = v, null, null);
                    SwitchRow(Loc.OptTipIcon, ref y, () => Plugin.TooltipIcon.Value, v => Plugin.TooltipIcon.Value = v, null, null);
                    SwitchRow(Loc.OptTipExtra, ref y, () => Plugin.TooltipExtra.Value, v => Plugin.TooltipExtra.Value = v, null, null);
                    SwitchRow(Loc.OptTipPlates, ref y, () => Plugin.TooltipPlates.Value, v => Plugin.TooltipPlates.Value = v, null, null);
                    SwitchRow(Loc.OptSlotForeign, ref y, () => Plugin.SlotForeign.Value, v => Plugin.SlotForeign.Value = v, null, null);
                    SwitchRow(Loc.OptTipCards, ref y, () => Plugin.TooltipCards.Value, v => Plugin.TooltipCards.Value = v, null, null);
                    // The card tint switch is placed under the tooltip cards switch and is gated
                    // on that switch's stored value.
                    Sub(() => Plugin.TooltipCards.Value);
                    SwitchRow(Loc.OptTipCardTint, ref y, () => Plugin.TooltipCardTint.Value, v => Plugin.TooltipCardTint.Value = v, null, () => Plugin.TooltipCards.Value);
                    Why(() => Need(Loc.OptTipCards));
                    Head(Loc.SecInvTrash, ref y);
                    SwitchRow(Loc.OptTrash, ref y, () => Plugin.Trash.Value, v => Plugin.Trash.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // The confirm switch depends on trash being on and on Free, so Sub gets the
                    // same combined condition as the gate.
                    Sub(() => Plugin.Trash.Value && Free());
                    SwitchRow(Loc.OptConfirmTrash, ref y, () => Plugin.ConfirmTrash.Value, v => Plugin.ConfirmTrash.Value = v, null, () => Plugin.Trash.Value && Free());
                    // If Free holds, the only way the gate can fail is that trash is off, so that
                    // reason is given. Otherwise the shared Free reason is shown.
                    Why(() => Free() ? Loc.WhyTrashOff : WhyEaqs());
                    Head(Loc.SecInvPickup, ref y);
                    // Pickup order is clamped to 0..2, matching the three labels, before it is
                    // used as an index.
                    ChoiceRow(Loc.OptPickupOrder, ref y, new[] { Loc.PickupVanilla, Loc.PickupTopDown, Loc.PickupUnderHotbar }, () => Mathf.Clamp((int)Plugin.PickupOrder.Value, 0, 2), i => Plugin.PickupOrder.Value = (Plugin.PickupMode)i);
                    SwitchRow(Loc.OptShiftSelect, ref y, () => Plugin.ShiftSelect.Value, v => Plugin.ShiftSelect.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    Sub(() => Free() && Plugin.ShiftSelect.Value);
                    SwitchRow(Loc.OptSelectGather, ref y, () => Plugin.SelectGather.Value, v => Plugin.SelectGather.Value = v, null, () => Free());
                    // The reason is null when Free and shift select both hold. In every other
                    // case, including when Free is false, it names the shift select option.
                    Why(() => Free() && Plugin.ShiftSelect.Value ? null : Need(Loc.OptShiftSelect));
                    Head(Loc.SecInvPad, ref y);
                    // The highlight is shown as a rounded percentage but stored unrounded within
                    // 0.15..1. A value of 0.333 shows "33%" and is stored as 0.333.
                    SliderRow(Loc.OptPadHighlight, ref y, 0.15f, 1f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.PadHighlight.Value, 0.15f, 1f), v => Plugin.PadHighlight.Value = Mathf.Clamp(v, 0.15f, 1f), null, null, false);
                    SliderRow(Loc.OptPadGroupGlow, ref y, 0f, 1f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.PadGroupGlow.Value, 0f, 1f), v => Plugin.PadGroupGlow.Value = Mathf.Clamp(v, 0f, 1f), null, null, false);
                    break;
                case TabChests:
                    PolicyNote(ref y);
                    Head(Loc.SecFeatChestCraft, ref y);
                    // Crafting from chests needs the server's consent and no other mod owning it.
                    // The range row below needs both the switch and that consent.
                    SwitchRow(Loc.OptFromChests, ref y, () => Plugin.FromChests.Value, v => Plugin.FromChests.Value = v, null, () => Policy.CanFromChests);
                    Why(WhyChests);
                    Sub(() => Plugin.FromChests.Value);
                    // Chest range is stored as a clamped float, not rounded. The display rounds it
                    // to whole metres, and 100 is also passed as the highest value allowed.
                    SliderRow(Loc.OptChestRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.ChestRange.Value, 1f, 100f), v => Plugin.ChestRange.Value = Mathf.Clamp(v, 1f, 100f), () => Plugin.FromChests.Value && Policy.CanFromChests, () => 100f, false);
                    Why(WhyChests);
                    // Chest links is a plain switch outside the consent gate.
                    SwitchRow(Loc.OptChestLinks, ref y, () => Plugin.ChestLinks.Value, v => Plugin.ChestLinks.Value = v, null, null);
                    Head(Loc.SecFeatChestBuild, ref y);
                    // Building from chests is gated the same way, on its own server switch.
                    SwitchRow(Loc.OptBuildFromChests, ref y, () => Plugin.BuildFromChests.Value, v => Plugin.BuildFromChests.Value = v, null, () => Policy.CanBuildFromChests);
                    Why(WhyChests);
                    Sub(() => Plugin.BuildFromChests.Value);
                    // The build range slider is gated on the server's consent for building from
                    // chests.
                    SliderRow(Loc.OptBuildRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.BuildRange.Value, 1f, 100f), v => Plugin.BuildRange.Value = Mathf.Clamp(v, 1f, 100f), () => Policy.CanBuildFromChests, () => 100f, false);
                    Why(WhyChests);
                    Head(Loc.SecFeatQuickStack, ref y);
                    // Quick stacking is gated on server policy and explained with WhyStack, like
                    // the range slider under it.
                    SwitchRow(Loc.OptQuickStack, ref y, () => Plugin.QuickStack.Value, v => Plugin.QuickStack.Value = v, null, () => Policy.CanQuickStack);
                    Why(WhyStack);
                    Sub(() => Plugin.QuickStack.Value);
                    // Stack range is a float clamped to 1..100 metres and only live while the
                    // server allows quick stacking.
                    SliderRow(Loc.OptStackRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.StackRange.Value, 1f, 100f), v => Plugin.StackRange.Value = Mathf.Clamp(v, 1f, 100f), () => Policy.CanQuickStack, () => 100f, false);
                    Why(WhyStack);
                    break;
                case TabAuto:
                    PolicyNote(ref y);
                    Head(Loc.SecFeatSmelters, ref y);
                    // The smelter switch itself has no gate. Sub receives its stored value ahead
                    // of the smelter rows that follow it.
                    SwitchRow(Loc.OptSmelters, ref y, () => Plugin.Smelters.Value, v => Plugin.Smelters.Value = v, null, null);
                    Sub(() => Plugin.Smelters.Value);
                    SwitchRow(Loc.OptSmelterAuto, ref y, () => Plugin.SmelterAuto.Value, v => Plugin.SmelterAuto.Value = v, null, () => Policy.CanSmelterAuto);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptSmelterMenu, ref y, () => Plugin.SmelterMenu.Value, v => Plugin.SmelterMenu.Value = v, null, null);
                    SwitchRow(Loc.OptSmelterShowAll, ref y, () => Plugin.SmelterShowAll.Value, v => Plugin.SmelterShowAll.Value = v, null, null);
                    SwitchRow(Loc.OptSmelterHover, ref y, () => Plugin.SmelterHover.Value, v => Plugin.SmelterHover.Value = v, null, null);
                    // KeyRow takes label, cursor, config entry, usable predicate and a flag. The
                    // smelter key entry is also bound on the keys tab.
                    KeyRow(Loc.KeySmelterMenu, ref y, Plugin.SmelterKey, () => Plugin.SmelterMenu.Value, true);
                    // The key is live while the smelter menu is on.
                    Why(() => Need(Loc.OptSmelterMenu));
                    Head(Loc.SecFeatArea, ref y);
                    // Area pickup, its radius and the same-item switch share the policy gate and
                    // the WhyPickup reason.
                    SwitchRow(Loc.OptAreaPickup, ref y, () => Plugin.AreaPickup.Value, v => Plugin.AreaPickup.Value = v, null, () => Policy.CanAreaPickup);
                    Why(WhyPickup);
                    Sub(() => Plugin.AreaPickup.Value);
                    // The setter rounds the dragged radius to whole metres before clamping, so 3.6
                    // is stored as 4.
                    SliderRow(Loc.OptAreaRadius, ref y, 1f, 10f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.AreaRadius.Value, 1f, 100f), v => Plugin.AreaRadius.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 100), () => Policy.CanAreaPickup, () => 10f, false);
                    Why(WhyPickup);
                    SwitchRow(Loc.OptAreaSame, ref y, () => Plugin.AreaSame.Value, v => Plugin.AreaSame.Value = v, null, () => Policy.CanAreaPickup);
                    Why(WhyPickup);
                    // The area key is gated on the area pickup switch, not on the server gate, and
                    // its reason names that switch.
                    KeyRow(Loc.KeyAreaPickup, ref y, Plugin.AreaKey, () => Plugin.AreaPickup.Value, true);
                    Why(() => Need(Loc.OptAreaPickup));
                    break;
                case TabCraft:
                    PolicyNote(ref y);
                    Head(Loc.SecCrafting, ref y);
                    // Show-all recipes is gated on server policy.
                    SwitchRow(Loc.OptShowAll, ref y, () => Plugin.ShowAllRecipes.Value, v => Plugin.ShowAllRecipes.Value = v, null, () => Policy.CanShowAll);
                    Why(WhyPolicy);
                    // The view choice maps a bool to an index: list is 0 and grid is 1. Writing 1
                    // sets grid on, and any other index sets it off.
                    ChoiceRow(Loc.OptCraftView, ref y, new[] { Loc.CraftViewList, Loc.CraftViewGrid }, () => Plugin.CraftGrid.Value ? 1 : 0, v => Plugin.CraftGrid.Value = v == 1);
                    SwitchRow(Loc.OptCraftQueue, ref y, () => Plugin.CraftQueueOn.Value, v => Plugin.CraftQueueOn.Value = v, null, null);
                    SwitchRow(Loc.OptConfirmQueueExit, ref y, () => Plugin.ConfirmQueueExit.Value, v => Plugin.ConfirmQueueExit.Value = v, null, null);
                    SwitchRow(Loc.OptModTabSkin, ref y, () => Plugin.ModTabSkin.Value, v => Plugin.ModTabSkin.Value = v, null, null);
                    Head(Loc.SecBuilding, ref y);
                    // The build highlight is a plain switch, the only row under the building
                    // heading.
                    SwitchRow(Loc.OptBuildHighlight, ref y, () => Plugin.BuildHighlight.Value, v => Plugin.BuildHighlight.Value = v, null, null);
                    break;
                case TabKeys:
                    Head(Loc.KeysQuick, ref y);
                    // Six quick key rows are built whatever the current slot count is. Each is
                    // gated on its index, so with a QuickCount of 4, keys 5 and 6 go inactive.
                    for (int i = 0; i < 6; i++)
                    {
                        // qi copies the loop counter because a for loop's variable is shared by
                        // every lambda made in it. Without the copy, every gate would read the
                        // final value 6 and all six rows would be inactive.
                        int qi = i;
                        // QuickKeys[i] is indexed while the row is built, so QuickKeys must hold
                        // at least six entries or this line throws.
                        KeyRow(string.Format(Loc.KeyQuick, i + 1), ref y, Plugin.QuickKeys[i], () => qi < Slots.QuickCount, false);
                        // If the mod owns the quick slots, an inactive key can only be past the
                        // count, so that reason is given. Otherwise the ownership reason is shown.
                        Why(() => OwnQuick() ? Loc.WhyQuickCount : WhyRows());
                    }

                    KeyRow(Loc.KeyToggleQuick, ref y, Plugin.ToggleQuickSlots, () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.KeysAction, ref y);
                    for (int i = 0; i < 6; i++)
                    {
                        // ai is a per-iteration copy for the same reason as qi.
                        int ai = i;
                        // The same rule applies here: ActionKeys needs at least six entries,
                        // because it is indexed directly while the row is built.
                        KeyRow(string.Format(Loc.ActionSlot, i + 1), ref y, Plugin.ActionKeys[i], () => ai < Slots.ActionCount, false);
                        // Action keys use Own for the ownership test and fall back to the model
                        // reason when it fails.
                        Why(() => Own() ? Loc.WhyActionOff : WhyModel());
                    }

                    Head(Loc.SecInventory, ref y);
                    KeyRow(Loc.KeyLock, ref y, Plugin.LockKey, () => Free(), true);
                    Why(WhyEaqs);
                    // The use-on-target key shares the ZenUse gate and reason with its switch on
                    // the inventory tab.
                    KeyRow(Loc.KeyUseOnTarget, ref y, Plugin.UseOnTargetKey, () => !ZenUse.On, true);
                    Why(() => Loc.WhyZenUse);
                    // The search key row has no gate and so no reason.
                    KeyRow(Loc.KeySearch, ref y, Plugin.SearchKey, null, false);
                    KeyRow(Loc.KeyTrash, ref y, Plugin.TrashKey, () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.KeysChests, ref y);
                    // The four chest keys are bound by fixed position: 0 put all, 1 put similar, 2
                    // take all, 3 take similar. All are gated on Free.
                    KeyRow(Loc.PutAllT, ref y, Plugin.ChestKeys[0], () => Free(), false);
                    Why(WhyEaqs);
                    KeyRow(Loc.PutSimT, ref y, Plugin.ChestKeys[1], () => Free(), false);
                    Why(WhyEaqs);
                    KeyRow(Loc.TakeAllT, ref y, Plugin.ChestKeys[2], () => Free(), false);
                    Why(WhyEaqs);
                    KeyRow(Loc.TakeSimT, ref y, Plugin.ChestKeys[3], () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.KeysSortInv, ref y);
                    for (int i = 0; i < 3; i++)
                    {
                        // The label is chosen by position: 0 name, 1 weight, any other value
                        // category. The gate does not use i, so this loop needs no copy of the
                        // counter.
                        KeyRow(i == 0 ? Loc.SortName : i == 1 ? Loc.SortWeight : Loc.SortCategory, ref y, Plugin.SortKeys[i], () => OwnRows() && !Pov.SortLocked, false);
                        // When the mod owns the rows, an inactive sort key is explained by the
                        // sort lock. Otherwise the ownership reason is given.
                        Why(() => OwnRows() ? Loc.WhyPovSort : WhyRows());
                    }

                    Head(Loc.KeysSortChest, ref y);
                    for (int i = 0; i < 3; i++)
                    {
                        // Chest sort keys use the same three labels, but gate only on Free.
                        KeyRow(i == 0 ? Loc.SortName : i == 1 ? Loc.SortWeight : Loc.SortCategory, ref y, Plugin.ChestSortKeys[i], () => Free(), false);
                        Why(WhyEaqs);
                    }

                    Head(Loc.SecStacking, ref y);
                    // Quick stack and restock keys 0 and 1 follow the server quick-stack gate,
                    // while consolidate at index 2 follows Free.
                    KeyRow(Loc.RsQuickStack, ref y, Plugin.StackKeys[0], () => Policy.CanQuickStack, false);
                    Why(WhyStack);
                    KeyRow(Loc.RsRestock, ref y, Plugin.StackKeys[1], () => Policy.CanQuickStack, false);
                    Why(WhyStack);
                    KeyRow(Loc.RsConsolidate, ref y, Plugin.StackKeys[2], () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.SecHarvest, ref y);
                    // The smelter and area keys are bound here a second time, to the same config
                    // entries and gates as on the automation tab.
                    KeyRow(Loc.KeySmelterMenu, ref y, Plugin.SmelterKey, () => Plugin.SmelterMenu.Value, true);
                    Why(() => Need(Loc.OptSmelterMenu));
                    KeyRow(Loc.KeyAreaPickup, ref y, Plugin.AreaKey, () => Plugin.AreaPickup.Value, true);
                    Why(() => Need(Loc.OptAreaPickup));
                    // The section and row are added only when that mod is active and has exposed
                    // its modifier entry, so no null entry reaches KeyRow.
                    if (Bbh.On && Bbh.Modifier != null)
                    {
                        Section("keys-bbh", "BowsBeforeHoes", Loc.KeysModNote, ref y);
                        KeyRow(Loc.KeyBbhPick, ref y, Bbh.Modifier, null, true);
                    }

                    if (Quiver.On && Quiver.HoldEntry != null && Quiver.SlotEntries != null)
                    {
                        Section("keys-ba", "BetterArchery", Loc.KeysModNote, ref y);
                        KeyRow(Loc.KeyQuiverHold, ref y, Quiver.HoldEntry, null, true);
                        // Slot numbers come from the array index plus one, so a null entry leaves
                        // a gap in the numbering. With entry 1 null, the rows read as slots 1 and
                        // 3.
                        for (int i = 0; i < Quiver.SlotEntries.Length; i++)
                        {
                            if (Quiver.SlotEntries[i] != null)
                                KeyRow(string.Format(Loc.KeyQuiverSlot, i + 1), ref y, Quiver.SlotEntries[i], null, true);
                        }
                    }

                    // ApiKeys adds its rows at the current cursor, before the closing section.
                    ApiKeys(ref y);
                    Head(OwnerTalmevik, ref y);
                    // The settings, mods and ping keys pass no gate, so none of them gets a
                    // reason.
                    KeyRow(Loc.KeySettings, ref y, Prefs.SettingsKey, null, false);
                    KeyRow(Loc.KeyMods, ref y, Plugin.ModsKey, null, false);
                    KeyRow(Loc.KeyPing, ref y, Plugin.PingKey, null, false);
                    break;
                case TabAddons:
                    AddonsTab(ref y);
                    break;
                case TabServer:
                    ServerTab(ref y);
                    break;
                // Any id not matched by a case above, not only the mods tab's own id, builds the
                // mods tab.
                default:
                    ModsTab(ref y);
                    break;
            }
        }
    }
}
