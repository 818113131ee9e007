using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Map;
using LanlaNia.Mods;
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
        /// Lays out one settings tab into the scroll list, top to bottom. y is the running offset
        /// from the top of the list, and every row builder advances it by the height it used. The
        /// order of calls here is the order on screen.
        /// </summary>
        private void BuildTab(int id, ref float y)
        {
            // Per-tab state is reset before any row is built, so nothing set while building a
            // previous tab carries into this one.
            _curTab = id;
            // -1 means no section is current yet.
            _curSec = -1;
            _gate = null;
            _gateLabel = null;
            _defWhy = null;
            // Tab ids are not in numeric order and some are missing. Any id without a case, such
            // as 8 or anything past 14, falls to the default branch and shows the mods tab.
            switch (id)
            {
                // Tab 0: look, scale, opacity, cursor, rarity display and window layout.
                case 0:
                    Head(Loc.SecLook, ref y);
                    SliderRow(
                        Loc.OptScale,
                        ref y,
                        0.5f,
                        2f,
                        null,
                        () => Theme.Style.UiScale,
                        v => Theme.Style.UiScale = v,
                        null,
                        null,
                        true);
                    SliderRow(
                        Loc.OptModsScale,
                        ref y,
                        0.5f,
                        2.5f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Modded.UiScale,
                        v => Modded.UiScale = v,
                        null,
                        null,
                        false);
                    SliderRow(
                        Loc.OptOpacity,
                        ref y,
                        0f,
                        0.6f,
                        null,
                        () => Modded.Opacity,
                        v => Modded.Opacity = v,
                        null,
                        null,
                        false);
                    // The cursor size slider is only live while the mod cursor switch is on. The
                    // note below it says why when it is off.
                    SwitchRow(Loc.OptModCursor, ref y, () => Plugin.ModCursor.Value, v => Plugin.ModCursor.Value = v, null, null);
                    // The stored size is an int, and it is clamped on both read and write. A
                    // stored 80 shows as 64, and dragging to 33.6 stores 34.
                    SliderRow(
                        Loc.OptCursorSize,
                        ref y,
                        20f,
                        64f,
                        v => Mathf.RoundToInt(v) + "px",
                        () => Mathf.Clamp((float)Plugin.CursorSize.Value, 20f, 64f),
                        v => Plugin.CursorSize.Value = Mathf.Clamp(Mathf.RoundToInt(v), 20, 64),
                        () => Plugin.ModCursor.Value,
                        null,
                        false);
                    // Each Why note belongs to the row built just before it. Returning null hides
                    // the note, and returning text explains why that row is off or limited.
                    Why(() => Plugin.ModCursor.Value ? null : Loc.WhyNeedModCursor);
                    // The rarity style is stored as a string. Only "outline" maps to index 1, and
                    // any other stored text reads as gradient.
                    SegRow(Loc.OptRarityLook, ref y, new[] { Loc.RarityGradient, Loc.RarityOutline }, () => Plugin.RarityStyle.Value == "outline" ? 1 : 0, i => Plugin.RarityStyle.Value = i == 1 ? "outline" : "gradient");
                    Sub(() => Plugin.RarityStyle.Value == "outline");
                    // Height and strength only take effect with the outline style, so both rows
                    // are gated on it.
                    SliderRow(
                        Loc.OptRarityHeight,
                        ref y,
                        0.2f,
                        1f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Plugin.RarityHeight.Value,
                        v => Plugin.RarityHeight.Value = v,
                        () => Plugin.RarityStyle.Value == "outline",
                        null,
                        false);
                    Why(() => Plugin.RarityStyle.Value == "outline" ? null : Loc.WhyNeedOutline);
                    SliderRow(
                        Loc.OptRarityStrength,
                        ref y,
                        0f,
                        2f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Plugin.RarityStrength.Value,
                        v => Plugin.RarityStrength.Value = v,
                        () => Plugin.RarityStyle.Value == "outline",
                        null,
                        false);
                    Why(() => Plugin.RarityStyle.Value == "outline" ? null : Loc.WhyNeedOutline);
                    SwitchRow(Loc.OptHideRarityNames, ref y, () => Plugin.HideItemNames.Value, v => Plugin.HideItemNames.Value = v, null, null);
                    Head(Loc.SecLayout, ref y);
                    SwitchRow(Loc.OptCenterWindows, ref y, () => Modded.CenterWindows, v => Modded.CenterWindows = v, null, null);
                    SwitchRow(Loc.OptMenuClick, ref y, () => Plugin.MenuClickHandle.Value, v => Plugin.MenuClickHandle.Value = v, null, null);
                    // Index 2 of the main menu layout is the vanilla layout. The logo and middle
                    // switches below are gated off while it is selected.
                    SegRow(Loc.OptMainMenuLayout, ref y, new[] { Loc.MenuLayCenter, Loc.MenuLayLeft, Loc.MenuLayVanilla }, () => Plugin.MainMenuLayout.Value, v => Plugin.MainMenuLayout.Value = v);
                    SwitchRow(
                        Loc.OptMenuLogo,
                        ref y,
                        () => Plugin.MainMenuLogo.Value,
                        v => Plugin.MainMenuLogo.Value = v,
                        null,
                        () => Plugin.MainMenuLayout.Value == 2);
                    Why(() => Plugin.MainMenuLayout.Value != 2 ? null : Loc.WhyLayoutVanilla);
                    SwitchRow(
                        Loc.OptMenuMiddle,
                        ref y,
                        () => Plugin.MainMenuMiddle.Value,
                        v => Plugin.MainMenuMiddle.Value = v,
                        null,
                        () => Plugin.MainMenuLayout.Value == 2);
                    Why(() => Plugin.MainMenuLayout.Value != 2 ? null : Loc.WhyLayoutVanilla);
                    SwitchRow(Loc.OptMenuModExtras, ref y, () => Plugin.MainMenuModExtras.Value, v => Plugin.MainMenuModExtras.Value = v, null, null);
                    // Whatever range the slider offers, the stored gap is always clamped to 0..160
                    // and rounded to whole pixels. It is only live while windows are centered.
                    SliderRow(
                        Loc.OptWindowGap,
                        ref y,
                        0f,
                        LinkW,
                        v => Mathf.RoundToInt(v) + "px",
                        () => Mathf.Clamp((float)Plugin.WindowGap.Value, 0f, 160f),
                        v => Plugin.WindowGap.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 160),
                        () => Modded.CenterWindows,
                        () => Centered() ? 110f : 160f,
                        false);
                    Why(() => Modded.CenterWindows ? null : Loc.WhyNeedCenter);
                    break;
                // Tab 11: debug switches, with no gates or notes.
                case 11:
                    Head(Loc.SecDebug, ref y);
                    SwitchRow(Loc.OptProfile, ref y, () => Plugin.Profile.Value, v => Plugin.Profile.Value = v, null, null);
                    SwitchRow(Loc.OptCellNumbers, ref y, () => Plugin.CellNumbers.Value, v => Plugin.CellNumbers.Value = v, null, null);
                    SwitchRow(Loc.OptDebugLog, ref y, () => Plugin.DebugLog.Value, v => Plugin.DebugLog.Value = v, null, null);
                    SwitchRow(Loc.OptNoCostStations, ref y, () => Plugin.NoCostStations.Value, v => Plugin.NoCostStations.Value = v, null, null);
                    break;
                // Tab 1: a chip bar with one chip per language plus Auto, and a rich-text info
                // label underneath.
                case 1:
                    Head(Loc.SecLanguage, ref y);
                    var langs = Loc.Langs;
                    // Both arrays are one longer than the language list. Slot 0 is the automatic
                    // choice, which has a name but no flag, so flags[0] stays null.
                    var flags = new Sprite[langs.Count + 1];
                    var names = new string[langs.Count + 1];
                    names[0] = Loc.LangAuto;
                    for (int i = 0; i < langs.Count; i++)
                    {
                        flags[i + 1] = langs[i].Flag;
                        names[i + 1] = langs[i].Name;
                    }

                    // Chip i stands for language i - 1. The Auto chip at index 0 therefore calls
                    // Loc.Select(-1).
                    _langBar = new ChipBar(_list.Content, "lang", flags, false, i => Loc.Select(i - 1));
                    _langBar.MaxWidth = _innerW;
                    _langBar.SetLabels(names);
                    // Rows are laid out downward, so the positive y becomes a negative anchored
                    // position. The extra 4 is top padding.
                    _langBar.Root.anchoredPosition = new Vector2(0f, -(y + 4f));
                    // 16 is the gap left below the chip bar before the info label.
                    y += _langBar.Height + 16f;
                    TextStyle style = TextStyle.Body(15f, Palette.Linen);
                    _langInfo = LanlaNia.Components.Ui.Label(_list.Content, "langinfo", style, 0f, 0f, y + style.Baseline(1.3f), _innerW, TextAlignmentOptions.TopLeft);
                    _langInfo.richText = true;
                    // -2 is lower than every index passed to Loc.Select, which starts at -1 for
                    // Auto. It therefore matches no selection.
                    _langInfoOn = -2;
                    // One line at 1.3 line spacing plus an 8 gap. At size 15 that is 15 * 1.3 + 8
                    // = 27.5.
                    y += style.Size * 1.3f + 8f;
                    break;
                // Tab 2: HUD layout, slots, status icons, text edges, panels, bosses, enemies,
                // notices and chat.
                case 2:
                    Head(Loc.SecHudLayout, ref y);
                    ButtonRow(Loc.OptHudEdit, Loc.HudEditBtn, ref y, delegate { Hud.StartEdit(); });
                    Head(Loc.SecHudSlots, ref y);
                    // Quick slots depend on Free(), the same gate used by many inventory rows.
                    // WhyEaqs supplies the matching note.
                    SwitchRow(Loc.OptQuickSlots, ref y, () => Plugin.QuickSlots.Value, v => Plugin.QuickSlots.Value = v, null, Free);
                    Why(WhyEaqs);
                    // Action slots are only available while quick slots are on.
                    SwitchRow(Loc.OptActionSlots, ref y, () => Plugin.ActionSlots.Value, v => Plugin.ActionSlots.Value = v, null, () => Plugin.QuickSlots.Value);
                    Why(() => Plugin.QuickSlots.Value ? null : Loc.WhyNeedSlots);
                    SwitchRow(Loc.OptHideEmpty, ref y, () => Plugin.HideEmptySlots.Value, v => Plugin.HideEmptySlots.Value = v, null, null);
                    // This note shows when the option is on rather than off, to explain its
                    // effect.
                    Why(() => Plugin.HideEmptySlots.Value ? Loc.WhyHideEmpty : null);
                    SwitchRow(Loc.OptRadialSlots, ref y, () => Plugin.RadialSlots.Value, v => Plugin.RadialSlots.Value = v, null, () => Plugin.QuickSlots.Value);
                    Why(() => Plugin.RadialSlots.Value ? Loc.WhyRadialSlots : null);
                    Head(Loc.SecHudStatus, ref y);
                    SwitchRow(Loc.OptStatusRight, ref y, () => Plugin.StatusRight.Value, v => Plugin.StatusRight.Value = v, null, null);
                    SwitchRow(Loc.OptStatusSplit, ref y, () => Plugin.StatusSplit.Value, v => Plugin.StatusSplit.Value = v, null, null);
                    SegRow(Loc.OptStatusTimers, ref y, new[] { Loc.TimersMixed, Loc.TimersTop, Loc.TimersBottom }, () => Plugin.StatusOtherTimers.Value, v => Plugin.StatusOtherTimers.Value = v);
                    SwitchRow(Loc.OptStatusIcons, ref y, () => Plugin.StatusIcons.Value, v => Plugin.StatusIcons.Value = v, null, null);
                    SwitchRow(Loc.OptStatusIconNames, ref y, () => Plugin.StatusNames.Value, v => Plugin.StatusNames.Value = v, null, () => Plugin.StatusIcons.Value);
                    Why(() => Plugin.StatusNames.Value ? Loc.WhyStatusNames : null);
                    // The icon size is an int, clamped 20..72 on read and write, and only live
                    // while status icons are on.
                    SliderRow(
                        Loc.OptStatusIconSize,
                        ref y,
                        20f,
                        72f,
                        v => Mathf.RoundToInt(v) + "px",
                        () => Mathf.Clamp((float)Plugin.StatusIconSize.Value, 20f, 72f),
                        v => Plugin.StatusIconSize.Value = Mathf.Clamp(Mathf.RoundToInt(v), 20, 72),
                        () => Plugin.StatusIcons.Value,
                        null,
                        false);
                    // The size note appears when icons are laid out as a column, which is
                    // direction 0.
                    Why(() => Plugin.StatusIconDir.Value == 0 ? Loc.WhyStatusIconSize : null);
                    // Any stored direction other than 1 reads as column, and a write only ever
                    // stores 0 or 1.
                    SegRow(
                        Loc.OptStatusIconDir,
                        ref y,
                        new[] { Loc.DirColumn, Loc.DirRow },
                        () => Plugin.StatusIconDir.Value == 1 ? 1 : 0,
                        i => Plugin.StatusIconDir.Value = i == 1 ? 1 : 0,
                        () => Plugin.StatusIcons.Value);
                    Why(() => Plugin.StatusIconDir.Value == 1 ? Loc.WhyStatusIconDir : null);
                    SwitchRow(Loc.OptHealthCapacity, ref y, () => Plugin.HealthCapacity.Value, v => Plugin.HealthCapacity.Value = v, null, null);
                    Sub(() => Plugin.HealthCapacity.Value);
                    SwitchRow(Loc.OptHealthKeepSpace, ref y, () => Plugin.HealthKeepSpace.Value, v => Plugin.HealthKeepSpace.Value = v, null, null);
                    SwitchRow(Loc.OptStaminaCapacity, ref y, () => Plugin.StaminaCapacity.Value, v => Plugin.StaminaCapacity.Value = v, null, null);
                    SwitchRow(Loc.OptEitrCapacity, ref y, () => Plugin.EitrCapacity.Value, v => Plugin.EitrCapacity.Value = v, null, null);
                    // The edge style is a string. "shadow" is 1 and "outline" is 2, and anything
                    // else, including unknown text, reads as off (0) and is written back as "off".
                    SegRow(Loc.OptTextEdge, ref y, new[] { Loc.TextEdgeOff, Loc.TextEdgeShadow, Loc.TextEdgeOutline }, () => Plugin.TextEdge.Value == "shadow" ? 1 : Plugin.TextEdge.Value == "outline" ? 2 : 0, i => Plugin.TextEdge.Value = i == 1 ? "shadow" : i == 2 ? "outline" : "off");
                    // Edge size, alpha and the window switch all need an edge style other than
                    // off.
                    SliderRow(
                        Loc.OptTextEdgeSize,
                        ref y,
                        0.5f,
                        2f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Plugin.TextEdgeSize.Value,
                        v => Plugin.TextEdgeSize.Value = v,
                        () => Plugin.TextEdge.Value != "off",
                        null,
                        false);
                    Why(() => Plugin.TextEdge.Value == "off" ? Loc.WhyNeedTextEdge : null);
                    SliderRow(
                        Loc.OptTextEdgeAlpha,
                        ref y,
                        0.3f,
                        1f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Plugin.TextEdgeAlpha.Value,
                        v => Plugin.TextEdgeAlpha.Value = v,
                        () => Plugin.TextEdge.Value != "off",
                        null,
                        false);
                    Why(() => Plugin.TextEdge.Value == "off" ? Loc.WhyNeedTextEdge : null);
                    SwitchRow(Loc.OptTextEdgeWindows, ref y, () => Plugin.TextEdgeWindows.Value, v => Plugin.TextEdgeWindows.Value = v, null, () => Plugin.TextEdge.Value != "off");
                    Why(() => Plugin.TextEdge.Value == "off" ? Loc.WhyNeedTextEdge : null);
                    SwitchRow(Loc.OptAlertFlash, ref y, () => Plugin.StatusAlerts.Value, v => Plugin.StatusAlerts.Value = v, null, null);
                    Head(Loc.SecHudPanels, ref y);
                    SwitchRow(Loc.OptHoverPanel, ref y, () => Plugin.HoverPanel.Value, v => Plugin.HoverPanel.Value = v, null, null);
                    SegRow(Loc.OptBuilderLook, ref y, new[] { Loc.BuilderGame, Loc.BuilderMod, Loc.BuilderOff }, () => Plugin.BuilderStyle.Value, v => Plugin.BuilderStyle.Value = v, () => Free());
                    Why(() => Free() ? Loc.WhyEaqsKey : null);
                    SegRow(Loc.OptTimerStyle, ref y, new[] { Loc.TimerBoth, Loc.TimerTime, Loc.TimerPct, Loc.TimerPctFirst }, () => Mathf.Clamp(Plugin.TimerStyle.Value, 0, 3), i => Plugin.TimerStyle.Value = i);
                    SwitchRow(Loc.OptHideMinimap, ref y, () => Plugin.HideBuiltinHud.Value, v => Plugin.HideBuiltinHud.Value = v, null, null);
                    Head(Loc.SecHudBosses, ref y);
                    // Boss and enemy health readouts depend on a server-side policy. WhyPolicy
                    // supplies the note when the policy turns them off.
                    SegRow(Loc.OptBossHealth, ref y, new[] { Loc.BossHpHidden, Loc.BossHpValues, Loc.BossHpPercent }, () => Mathf.Clamp(Plugin.BossHealth.Value, 0, 2), i => Plugin.BossHealth.Value = i, () => Policy.On(Optional.BossBars));
                    Why(WhyPolicy);
                    // A write always stores a value clamped to 1..10, rounded to a whole star.
                    SliderRow(
                        Loc.OptMaxStars,
                        ref y,
                        1f,
                        8f,
                        v => Mathf.RoundToInt(v) + "",
                        () => Mathf.Clamp(Plugin.BossMaxStars.Value, 1, 10),
                        v => Plugin.BossMaxStars.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 10),
                        null,
                        null,
                        false);
                    Head(Loc.SecHudEnemies, ref y);
                    SwitchRow(Loc.OptTargetHealth, ref y, () => Plugin.TargetHealth.Value, v => Plugin.TargetHealth.Value = v, null, () => Policy.On(Optional.EnemyBars));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptEnemyNames, ref y, () => Plugin.EnemyNames.Value, v => Plugin.EnemyNames.Value = v, null, null);
                    SliderRow(
                        Loc.OptEnemyNameScale,
                        ref y,
                        0.6f,
                        2f,
                        v => Mathf.RoundToInt(v * 100f) + "%",
                        () => Plugin.EnemyNameScale.Value,
                        v => Plugin.EnemyNameScale.Value = v,
                        null,
                        null,
                        false);
                    SwitchRow(Loc.OptEnemyNameBack, ref y, () => Plugin.EnemyNameBackground.Value, v => Plugin.EnemyNameBackground.Value = v, null, () => Plugin.EnemyNames.Value);
                    Why(() => Plugin.EnemyNames.Value ? null : Loc.WhyNeedNames);
                    SwitchRow(Loc.OptEnemyNameDecor, ref y, () => Plugin.EnemyNameDecor.Value, v => Plugin.EnemyNameDecor.Value = v, null, () => Plugin.EnemyNames.Value);
                    Why(() => Plugin.EnemyNames.Value ? null : Loc.WhyNeedNames);
                    SegRow(Loc.OptEnemyHealth, ref y, new[] { Loc.BossHpHidden, Loc.BossHpValues, Loc.BossHpPercent }, () => Mathf.Clamp(Plugin.EnemyHealth.Value, 0, 2), i => Plugin.EnemyHealth.Value = i, () => Policy.On(Optional.EnemyBars));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptHealthInside, ref y, () => Plugin.HealthInside.Value, v => Plugin.HealthInside.Value = v, null, null);
                    SwitchRow(Loc.OptEnemyCompact, ref y, () => Plugin.EnemyCompact.Value, v => Plugin.EnemyCompact.Value = v, null, null);
                    SliderRow(
                        Loc.OptMaxStars,
                        ref y,
                        1f,
                        8f,
                        v => Mathf.RoundToInt(v) + "",
                        () => Mathf.Clamp(Plugin.EnemyMaxStars.Value, 1, 10),
                        v => Plugin.EnemyMaxStars.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 10),
                        null,
                        null,
                        false);
                    SegRow(Loc.OptStarAlign, ref y, new[] { Loc.AlignLeft, Loc.AlignCenter, Loc.AlignRight }, () => Mathf.Clamp(Plugin.StarAlign.Value, 0, 2), i => Plugin.StarAlign.Value = i);
                    SwitchRow(Loc.OptPlayerBars, ref y, () => Plugin.PlayerBars.Value, v => Plugin.PlayerBars.Value = v, null, null);
                    Sub(() => Plugin.PlayerBars.Value);
                    SwitchRow(Loc.OptPlayerPvp, ref y, () => Plugin.PlayerPvp.Value, v => Plugin.PlayerPvp.Value = v, null, null);
                    Head(Loc.SecNotices, ref y);
                    ChoiceRow(Loc.OptNotices, ref y, new[] { Loc.NoticeCapsule, Loc.NoticeFeed, Loc.NoticeLine }, () => Mathf.Clamp(Plugin.NoticeStyle.Value, 0, 2), i => Plugin.NoticeStyle.Value = i);
                    // Shared by every list-style notice row. Style 2, the single line, has no
                    // list, so count, hold time and the filters go inactive with it.
                    Func<bool> nListOn = () => Plugin.NoticeStyle.Value != 2;
                    // The stored count is an int clamped to 1..12.
                    SliderRow(
                        Loc.OptNoticeMax,
                        ref y,
                        1f,
                        LinkGap,
                        v => Mathf.RoundToInt(v) + "",
                        () => Mathf.Clamp(Plugin.NoticeMax.Value, 1, 12),
                        v => Plugin.NoticeMax.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 12),
                        nListOn,
                        null,
                        false);
                    // The hold time is stored as whole seconds clamped to 1..12. 4.6 stores 5.
                    SliderRow(
                        Loc.OptNoticeHold,
                        ref y,
                        1f,
                        LinkGap,
                        v => Mathf.RoundToInt(v) + "s",
                        () => Mathf.Clamp((float)Plugin.NoticeHold.Value, 1f, 12f),
                        v => Plugin.NoticeHold.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 12),
                        nListOn,
                        null,
                        false);
                    SwitchRow(Loc.OptNoticeSkills, ref y, () => Plugin.NoticeSkills.Value, v => Plugin.NoticeSkills.Value = v, null, nListOn);
                    SwitchRow(Loc.OptNoticeStates, ref y, () => Plugin.NoticeStates.Value, v => Plugin.NoticeStates.Value = v, null, nListOn);
                    SwitchRow(Loc.OptNoticeUnlocks, ref y, () => Plugin.NoticeAchieve.Value, v => Plugin.NoticeAchieve.Value = v, null, nListOn);
                    SwitchRow(Loc.OptCenterToFeed, ref y, () => Plugin.CenterToFeed.Value, v => Plugin.CenterToFeed.Value = v, null, nListOn);
                    Head(Loc.SecChat, ref y);
                    SwitchRow(Loc.OptChatStyle, ref y, () => Plugin.ChatStyle.Value, v => Plugin.ChatStyle.Value = v, null, null);
                    Sub(() => Plugin.ChatStyle.Value);
                    // Chat lines are clamped to 4..30 and only apply with the mod chat style.
                    SliderRow(
                        Loc.OptChatLines,
                        ref y,
                        4f,
                        30f,
                        v => Mathf.RoundToInt(v) + "",
                        () => Mathf.Clamp(Plugin.ChatLines.Value, 4, 30),
                        v => Plugin.ChatLines.Value = Mathf.Clamp(Mathf.RoundToInt(v), 4, 30),
                        () => Plugin.ChatStyle.Value,
                        null,
                        false);
                    Why(() => Plugin.ChatStyle.Value ? Loc.WhyChatLines : null);
                    SwitchRow(Loc.OptChatCursor, ref y, () => Plugin.ChatCursor.Value, v => Plugin.ChatCursor.Value = v, null, () => Plugin.ChatStyle.Value);
                    Why(() => Plugin.ChatStyle.Value ? null : Loc.WhyNeedChat);
                    Head(Loc.SecHud, ref y);
                    // The HUD tab lists only the prefs marked Hud that are also Available.
                    foreach (Pref pref in Prefs.All)
                    {
                        if (pref.Hud && pref.Available)
                            ElemRow(pref, ref y);
                    }
                    break;
                // Tab 3: window options plus every pref not marked Hud.
                case 3:
                    Head(Loc.SecWindows, ref y);
                    SwitchRow(Loc.OptTabHideHud, ref y, () => Plugin.HideHudWithTab.Value, v => Plugin.HideHudWithTab.Value = v, null, null);
                    SwitchRow(Loc.OptChestWithTab, ref y, () => Plugin.ChestWithTab.Value, v => Plugin.ChestWithTab.Value = v, null, null);
                    // Only the Hud flag is checked here, so non-HUD prefs are listed whether or
                    // not they are Available.
                    foreach (Pref pref in Prefs.All)
                    {
                        if (!pref.Hud)
                            ElemRow(pref, ref y);
                    }
                    break;
                // Tab 4: map, pins, ore scouting, coordinates, minimap and compass.
                case 4:
                    Head(Loc.SecMapPart, ref y);
                    ChoiceRow(Loc.OptMapZoom, ref y, new[] { Loc.ZoomSmooth, Loc.ZoomFast, Loc.ZoomInstant }, () => Plugin.ZoomStyle.Value, v => Plugin.ZoomStyle.Value = v);
                    // Zoom is snapped to tenths before display and before storing. 2.34 becomes
                    // 23.4, rounds to 23, and is stored as 2.3 and shown as "2.3 x".
                    SliderRow(Loc.OptMapZoomIn, ref y, 1f, 4f, v => (Mathf.RoundToInt(v * 10f) / 10f).ToString("0.0") + " x", () => Plugin.MapZoomIn.Value, v => Plugin.MapZoomIn.Value = Mathf.Clamp(Mathf.RoundToInt(v * 10f) / 10f, 1f, 4f), null, null, false);
                    // Ping time is a float clamped to 5..30 seconds and is not rounded when
                    // stored.
                    SliderRow(Loc.OptPingTime, ref y, 5f, 30f, v => Mathf.RoundToInt(v) + "s", () => Mathf.Clamp(Plugin.PingTime.Value, 5f, 30f), v => Plugin.PingTime.Value = Mathf.Clamp(v, 5f, 30f), null, null, false);
                    Head(Loc.SecMapPins, ref y);
                    SegRow(Loc.OptMapPinStyle, ref y, new[] { Loc.PinStyleIcon, Loc.PinStylePlate }, () => Plugin.PinStyle.Value, v => Plugin.PinStyle.Value = v);
                    SliderRow(Loc.OptMapPinScale, ref y, 0.5f, 1.5f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.PinScale.Value, 0.5f, 1.5f), v => Plugin.PinScale.Value = Mathf.Clamp(v, 0.5f, 1.5f), null, null, false);
                    SliderRow(Loc.OptMapNameScale, ref y, 0.5f, 1.5f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.MapNameScale.Value, 0.5f, 1.5f), v => Plugin.MapNameScale.Value = Mathf.Clamp(v, 0.5f, 1.5f), null, null, false);
                    SwitchRow(Loc.OptMapClusters, ref y, () => Plugin.MapClusters.Value, v => Plugin.MapClusters.Value = v, null, null);
                    SwitchRow(Loc.OptMapNameOverlap, ref y, () => Plugin.MapNameOverlap.Value, v => Plugin.MapNameOverlap.Value = v, null, null);
                    SwitchRow(Loc.OptMapShips, ref y, () => Plugin.MapShips.Value, v => Plugin.MapShips.Value = v, null, () => Policy.On(Optional.MapTrackers));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapCarts, ref y, () => Plugin.MapCarts.Value, v => Plugin.MapCarts.Value = v, null, () => Policy.On(Optional.MapCarts));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapPortals, ref y, () => Plugin.MapPortals.Value, v => Plugin.MapPortals.Value = v, null, () => Policy.On(Optional.MapPortals));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapPortalLinks, ref y, () => Plugin.MapPortalLinks.Value, v => Plugin.MapPortalLinks.Value = v, null, () => Policy.On(Optional.MapPortalLink));
                    // This note always shows: an explanation while the policy allows links, and
                    // the policy note otherwise.
                    Why(() => Policy.On(Optional.MapPortalLink) ? Loc.WhyPortalLinks : Loc.PolicyWhyOff);
                    // Link time is stored as whole seconds in 1..15, gated on the same portal link
                    // policy.
                    SliderRow(
                        Loc.OptMapPortalLinkTime,
                        ref y,
                        1f,
                        15f,
                        v => Mathf.RoundToInt(v) + "s",
                        () => Mathf.Clamp((float)Plugin.MapPortalLinkSeconds.Value, 1f, 15f),
                        v => Plugin.MapPortalLinkSeconds.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 15),
                        () => Policy.On(Optional.MapPortalLink),
                        null,
                        false);
                    Why(() => Policy.On(Optional.MapPortalLink) ? Loc.WhyPortalLinkTime : Loc.PolicyWhyOff);
                    Head(Loc.SecMapOre, ref y);
                    SwitchRow(Loc.OptOreDetect, ref y, () => Plugin.OreDetect.Value, v => Plugin.OreDetect.Value = v, null, () => Policy.On(Optional.OreScout));
                    Why(WhyPolicy);
                    // Every ore row below is live only when the player switch and the server
                    // policy are both on.
                    Func<bool> fPingOn = () => Plugin.OreDetect.Value && Policy.On(Optional.OreScout);
                    // Whatever the slider bounds, the stored radius is clamped to 50..600 and
                    // rounded. It is shown as a square, for example 120 as "120x120".
                    SliderRow(Loc.OptOreRadius, ref y, LinkGap, 60f, v => Mathf.RoundToInt(v) + "x" + Mathf.RoundToInt(v), () => Mathf.Clamp(Plugin.OreRadius.Value, 50f, 600f), v => Plugin.OreRadius.Value = Mathf.Clamp(Mathf.RoundToInt(v), 50, 600), fPingOn, () => Plugin.PingTime.Value, false);
                    Why(() => Policy.On(Optional.OreScout) ? null : Loc.PolicyWhyOff);
                    foreach (string[] kv in OreScout.Types)
                    {
                        // The key is copied into a local so each switch's lambdas keep their own
                        // ore type.
                        string key = kv[0];
                        // kv[0] is the config key and kv[1] an optional item name. With no item
                        // name, the "dungeon" key gets its own label and every other key gets the
                        // generic one.
                        string label = kv[1] != null ? Loc.Item(kv[1]) : key == "dungeon" ? Loc.OreDungeon : Loc.OreOther;
                        // The switch reads its state through OreScout.Allowed but writes straight
                        // into Plugin.OreTypes[key]. Every key in OreScout.Types must therefore
                        // also exist in OreTypes, or the indexer throws on the first toggle.
                        SwitchRow(label, ref y, () => OreScout.Allowed(key), v => Plugin.OreTypes[key].Value = v, null, fPingOn);
                    }
                    SwitchRow(Loc.OptOrePin, ref y, () => Plugin.OrePin.Value, v => Plugin.OrePin.Value = v, null, fPingOn);
                    SwitchRow(Loc.OptOrePing, ref y, () => Plugin.OrePing.Value, v => Plugin.OrePing.Value = v, null, fPingOn);
                    SwitchRow(Loc.OptOreUpdate, ref y, () => Plugin.OreUpdate.Value, v => Plugin.OreUpdate.Value = v, null, fPingOn);
                    // The threshold is a whole percentage clamped to 0..100.
                    SliderRow(Loc.OptOreThreshold, ref y, 0f, LinkH, v => Mathf.RoundToInt(v) + "%", () => Mathf.Clamp(Plugin.OreThreshold.Value, 0, 100), v => Plugin.OreThreshold.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 100), fPingOn, null, false);
                    // The note changes meaning with the gate: one message while scouting runs,
                    // another while it is off.
                    Why(() => Plugin.OreDetect.Value && Policy.On(Optional.OreScout) ? Loc.WhyWrecks : Loc.WhyOreOff);
                    Head(Loc.SecMapCoords, ref y);
                    SwitchRow(Loc.OptMapCoords, ref y, () => Plugin.MapCoords.Value, v => Plugin.MapCoords.Value = v, null, () => Policy.On(Optional.Coords));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMapPlayerCoords, ref y, () => Plugin.MapPlayerCoords.Value, v => Plugin.MapPlayerCoords.Value = v, null, () => Policy.On(Optional.MapPlayerCoords));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptMinimapCoords, ref y, () => Plugin.MiniMapCoords.Value, v => Plugin.MiniMapCoords.Value = v, null, () => Policy.On(Optional.MiniMapCoords));
                    Why(WhyPolicy);
                    Head(Loc.SecMinimap, ref y);
                    // The shape index is clamped to 0..3 to match the four labels, so an
                    // out-of-range stored value still selects a segment.
                    SegRow(Loc.OptMinimapShape, ref y, new[] { Loc.ShapeRound, Loc.ShapeSquare, Loc.ShapeSoft, Loc.ShapeSharp }, () => Mathf.Clamp(Plugin.MiniMapShape.Value, 0, 3), v => Plugin.MiniMapShape.Value = v);
                    SwitchRow(Loc.OptWindRelative, ref y, () => Plugin.MiniMapWindRelative.Value, v => Plugin.MiniMapWindRelative.Value = v, null, null);
                    SwitchRow(Loc.OptMinimapCone, ref y, () => Plugin.MiniMapCone.Value, v => Plugin.MiniMapCone.Value = v, null, null);
                    SwitchRow(Loc.OptMapCone, ref y, () => Plugin.MapCone.Value, v => Plugin.MapCone.Value = v, null, null);
                    SwitchRow(Loc.OptMarkerByView, ref y, () => Plugin.MiniMapMarkersWithView.Value, v => Plugin.MiniMapMarkersWithView.Value = v, null, null);
                    SegRow(Loc.OptRealClock, ref y, new[] { Loc.ClockOff, Loc.Clock24, Loc.Clock12 }, () => Mathf.Clamp(Plugin.RealClockStyle.Value, 0, 2), v => Plugin.RealClockStyle.Value = v, null);
                    SegRow(Loc.OptMinimapAnim, ref y, new[] { Loc.AnimIris, Loc.AnimFade, Loc.AnimSlide }, () => Mathf.Clamp(Plugin.MiniMapOpenAnim.Value, 0, 2), v => Plugin.MiniMapOpenAnim.Value = v, null);
                    Head(Loc.SecCompass, ref y);
                    ChoiceRow(Loc.OptCompassPins, ref y, new[] { Loc.PinsAll, Loc.PinsMarked, Loc.PinsNone }, () => Plugin.CompassPins.Value, v => Plugin.CompassPins.Value = v);
                    SwitchRow(Loc.OptCompassNames, ref y, () => Plugin.CompassNames.Value, v => Plugin.CompassNames.Value = v, null, null);
                    SwitchRow(Loc.OptCompassChecked, ref y, () => Plugin.CompassChecked.Value, v => Plugin.CompassChecked.Value = v, null, null);
                    // Range is whole metres clamped to 100..3000.
                    SliderRow(Loc.OptCompassRange, ref y, 100f, 3000f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp((float)Plugin.CompassRange.Value, 100f, 3000f), v => Plugin.CompassRange.Value = Mathf.Clamp(Mathf.RoundToInt(v), 100, 3000), null, null, false);
                    // Pin size snaps to steps of 0.05. 1.23 * 20 = 24.6 rounds to 25 and is stored
                    // as 1.25, shown "1.25 x".
                    SliderRow(Loc.OptCompassPinSize, ref y, 0.6f, 2.5f, v => (Mathf.RoundToInt(v * 20f) / 20f).ToString("0.00") + " x", () => Mathf.Clamp(Plugin.CompassPinScale.Value, 0.6f, 2.5f), v => Plugin.CompassPinScale.Value = Mathf.Clamp(Mathf.RoundToInt(v * 20f) / 20f, 0.6f, 2.5f), null, null, false);
                    SwitchRow(Loc.OptCompassPinGrow, ref y, () => Plugin.CompassPinGrow.Value, v => Plugin.CompassPinGrow.Value = v, null, null);
                    break;
                // Tab 12 is the overview, built entirely by OverviewTab.
                case 12:
                    OverviewTab(ref y);
                    break;
                // Tab 5: inventory. PolicyNote goes first so the server policy summary sits at the
                // top.
                case 5:
                    PolicyNote(ref y);
                    Head(Loc.SecInvSlots, ref y);
                    // Slot size is a whole pixel value clamped to 32..64, adjustable only while
                    // Panels.Own is false. The note explains the vanilla case.
                    SliderRow(Loc.OptRows, ref y, 32f, 64f, v => Mathf.RoundToInt(v) + "px", () => Mathf.Clamp((float)Plugin.SlotBase.Value, 32f, 64f), v => Plugin.SlotBase.Value = Mathf.Clamp(Mathf.RoundToInt(v), 32, 64), () => !Panels.Own, () => Plugin.SlotBase.Value, false);
                    Why(() => !Panels.Own ? Loc.WhyVanillaSlots : null);
                    // Quick slot count is clamped to 0..6. Its note takes three forms: own slots,
                    // nothing when getSecSkip is set, or a prompt to turn slots on.
                    SliderRow(Loc.OptQuickCount, ref y, 0f, 6f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.QuickCount.Value, 0, 6), v => Plugin.QuickCount.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 6), () => OwnQuick(), () => Plugin.QuickKeys.Length, false);
                    Why(() => OwnQuick() ? Loc.WhyOwnSlots : getSecSkip ? null : Loc.WhyNeedSlots);
                    SliderRow(Loc.OptActionCount, ref y, 0f, 6f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.ActionCount.Value, 0, 6), v => Plugin.ActionCount.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 6), () => OwnActions(), () => Plugin.ActionKeys.Length, false);
                    Why(() => OwnActions() ? Loc.WhyOwnActionSlots : Loc.WhyNeedActionSlots);
                    // Key slots clamp to 0..2. The gate reads the stored value, so the row is
                    // inactive whenever the count is 0.
                    SliderRow(Loc.OptKeySlots, ref y, 0f, 2f, v => Mathf.RoundToInt(v) + "", () => Mathf.Clamp(Plugin.KeySlots.Value, 0, 2), v => Plugin.KeySlots.Value = Mathf.Clamp(Mathf.RoundToInt(v), 0, 2), () => Plugin.KeySlots.Value > 0, () => 2f, false);
                    Why(() => getSecSkip ? getKeyWhy() : Loc.WhyKeySlots);
                    // The wallet switch is gated by QSlots.CanWallet(). Its note comes from
                    // getWalletWhy when getSecSkip is set.
                    SwitchRow(Loc.OptWallet, ref y, () => Plugin.WalletSlot.Value, v => Plugin.WalletSlot.Value = v, null, () => QSlots.CanWallet());
                    Why(() => getSecSkip ? getWalletWhy() : Loc.WhyWallet);
                    // The coin weight is cast to int and clamped to 0..3 to index the options from
                    // CoinOptions().
                    SegRow(Loc.OptCoinWeight, ref y, CoinOptions(), () => Mathf.Clamp((int)Plugin.CoinWeight.Value, 0, 3), i => Plugin.CoinWeight.Value = i, () => Panels.Own);
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptStackMax, ref y, () => Plugin.StackMax.Value, v => Plugin.StackMax.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // The section header is only added when at least one of these mods is present.
                    // Each row inside checks its own mod again.
                    if (Backpacks.On || Quiver.On || Bbh.On || Rings.On || Jewels.On)
                    {
                        Head(Loc.SecInvModSlots, ref y);
                        if (Backpacks.On)
                        {
                            SwitchRow(Loc.OptSlotBackpack, ref y, () => Plugin.SlotBackpack.Value, v => Plugin.SlotBackpack.Value = v, null, null);
                            SegRow(Loc.OptBackpackClick, ref y, new[] { Loc.BackpackClickMove, Loc.BackpackClickDrop }, () => Plugin.BackpackClick.Value, v => Plugin.BackpackClick.Value = v);
                        }

                        // The quiver rows serve both Quiver and Bbh, so either one being present
                        // shows them.
                        if (Quiver.On || Bbh.On)
                        {
                            SwitchRow(Loc.OptSlotQuiver, ref y, () => Plugin.SlotQuiver.Value, v => Plugin.SlotQuiver.Value = v, null, null);
                            SwitchRow(Loc.OptHudQuiver, ref y, () => Plugin.QuiverOnHud.Value, v => Plugin.QuiverOnHud.Value = v, null, null);
                        }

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
                    SwitchRow(Loc.OptSlotKeys, ref y, () => Plugin.SlotKeyLabels.Value, v => Plugin.SlotKeyLabels.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptSlotLabels, ref y, () => Plugin.SlotLabels.Value, v => Plugin.SlotLabels.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    SwitchRow(Loc.OptEquipment, ref y, () => Plugin.EquipmentDoll.Value, v => Plugin.EquipmentDoll.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // ModSlotPlace is used both as a getter and as a setter here, choosing between
                    // the three placements.
                    ChoiceRow(Loc.OptModSlotsPlace, ref y, new[] { Loc.ModPlaceMod, Loc.ModPlaceRow, Loc.ModPlaceDoll }, () => ModSlotPlace(), v => ModSlotPlace(v));
                    SwitchRow(Loc.OptWeightMax, ref y, () => Plugin.WeightMax.Value, v => Plugin.WeightMax.Value = v, null, null);
                    SwitchRow(Loc.OptUseOnTarget, ref y, () => Plugin.UseOnTarget.Value, v => Plugin.UseOnTarget.Value = v, null, () => Policy.On(Optional.UseOnTarget));
                    Why(() => Policy.On(Optional.UseOnTarget) ? null : Loc.WhyUseOnTarget);
                    Head(Loc.SecInvTooltips, ref y);
                    SwitchRow(Loc.OptTipKeys, ref y, () => Plugin.TooltipKeys.Value, v => Plugin.TooltipKeys.Value = v, null, null);
                    SwitchRow(Loc.OptTipIcon, ref y, () => Plugin.TooltipIcon.Value, v => Plugin.TooltipIcon.Value = v, null, null);
                    SwitchRow(Loc.OptTipExtra, ref y, () => Plugin.TooltipExtra.Value, v => Plugin.TooltipExtra.Value = v, null, null);
                    SwitchRow(Loc.OptTipPlates, ref y, () => Plugin.TooltipPlates.Value, v => Plugin.TooltipPlates.Value = v, null, null);
                    SwitchRow(Loc.OptSlotForeign, ref y, () => Plugin.SlotForeignMods.Value, v => Plugin.SlotForeignMods.Value = v, null, null);
                    SwitchRow(Loc.OptTipCards, ref y, () => Plugin.TooltipCards.Value, v => Plugin.TooltipCards.Value = v, null, null);
                    Sub(() => Plugin.TooltipCards.Value);
                    SwitchRow(Loc.OptTipCardTint, ref y, () => Plugin.TooltipCardTint.Value, v => Plugin.TooltipCardTint.Value = v, null, () => Plugin.TooltipCards.Value);
                    Why(() => Plugin.TooltipCards.Value ? null : Loc.WhyNeedCards);
                    Head(Loc.SecInvTrash, ref y);
                    SwitchRow(Loc.OptTrash, ref y, () => Plugin.TrashEnable.Value, v => Plugin.TrashEnable.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // Confirm only matters while trash is enabled and Free() holds. Sub and the
                    // row gate both use the same pair.
                    Sub(() => Plugin.TrashEnable.Value && Free());
                    SwitchRow(Loc.OptConfirmTrash, ref y, () => Plugin.TrashConfirm.Value, v => Plugin.TrashConfirm.Value = v, null, () => Plugin.TrashEnable.Value && Free());
                    Why(() => Plugin.TrashEnable.Value && Free() ? null : Loc.WhyTrashKey);
                    Head(Loc.SecInvPickup, ref y);
                    // The pickup order is clamped to 0..2 to match its three labels.
                    ChoiceRow(Loc.OptPickupOrder, ref y, new[] { Loc.PickupVanilla, Loc.PickupTopDown, Loc.PickupUnderHotbar }, () => Mathf.Clamp(Plugin.PickupOrder.Value, 0, 2), i => Plugin.PickupOrder.Value = i);
                    SwitchRow(Loc.OptShiftSelect, ref y, () => Plugin.ShiftSelect.Value, v => Plugin.ShiftSelect.Value = v, null, () => Free());
                    Why(WhyEaqs);
                    // Gather selection sits under shift-select. Its note asks for shift-select
                    // whenever that or Free() is off.
                    Sub(() => Free() && Plugin.ShiftSelect.Value);
                    SwitchRow(Loc.OptSelectGather, ref y, () => Plugin.SelectGather.Value, v => Plugin.SelectGather.Value = v, null, () => Free());
                    Why(() => Free() && Plugin.ShiftSelect.Value ? null : Loc.WhyNeedShiftC);
                    Head(Loc.SecInvPad, ref y);
                    // The highlight floor is 0.15, so the pad highlight never drops to invisible.
                    // Glow can go to 0.
                    SliderRow(Loc.OptPadHighlight, ref y, 0.15f, 1f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.PadHighlight.Value, 0.15f, 1f), v => Plugin.PadHighlight.Value = Mathf.Clamp(v, 0.15f, 1f), null, null, false);
                    SliderRow(Loc.OptPadGroupGlow, ref y, 0f, 1f, v => Mathf.RoundToInt(v * 100f) + "%", () => Mathf.Clamp(Plugin.PadGroupGlow.Value, 0f, 1f), v => Plugin.PadGroupGlow.Value = Mathf.Clamp(v, 0f, 1f), null, null, false);
                    break;
                // Tab 13: building and crafting from chests, and quick stacking.
                case 13:
                    PolicyNote(ref y);
                    Head(Loc.SecFeatChestCraft, ref y);
                    // Crafting from chests needs the ChestDeposit policy. The range row below
                    // needs both the switch and the policy.
                    SwitchRow(Loc.OptFromChests, ref y, () => ModRegistry.BuildFromChests.Value, v => ModRegistry.BuildFromChests.Value = v, null, () => Policy.On(Optional.ChestDeposit));
                    Why(WhyChests);
                    Sub(() => ModRegistry.BuildFromChests.Value);
                    // Range is a float clamped to 1..100 metres and not rounded, unlike the area
                    // pickup radius.
                    SliderRow(Loc.OptChestRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(ModRegistry.BuildRange.Value, 1f, 100f), v => ModRegistry.BuildRange.Value = Mathf.Clamp(v, 1f, 100f), () => ModRegistry.BuildFromChests.Value && Policy.On(Optional.ChestDeposit), () => 100f, false);
                    Why(() => ModRegistry.BuildFromChests.Value && Policy.On(Optional.ChestDeposit) ? null : Loc.WhyChestCraft);
                    SwitchRow(Loc.OptChestLinks, ref y, () => ModRegistry.ChestLinks.Value, v => ModRegistry.ChestLinks.Value = v, null, null);
                    Head(Loc.SecFeatChestBuild, ref y);
                    // Building from chests is gated on ModRegistry.BuildChests.On rather than on a
                    // policy.
                    SwitchRow(Loc.OptBuildFromChests, ref y, () => ModRegistry.BuildChestUse.Value, v => ModRegistry.BuildChestUse.Value = v, null, () => ModRegistry.BuildChests.On);
                    Why(WhyChests);
                    Sub(() => ModRegistry.BuildChestUse.Value);
                    SliderRow(Loc.OptBuildRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(ModRegistry.BuildChestRange.Value, 1f, 100f), v => ModRegistry.BuildChestRange.Value = Mathf.Clamp(v, 1f, 100f), () => ModRegistry.BuildChests.On, () => 100f, false);
                    Why(() => ModRegistry.BuildChestUse.Value && ModRegistry.BuildChests.On ? null : Loc.WhyBuildChests);
                    Head(Loc.SecFeatQuickStack, ref y);
                    SwitchRow(Loc.OptQuickStack, ref y, () => Plugin.QuickStack.Value, v => Plugin.QuickStack.Value = v, null, () => Policy.On(Optional.QuickStack));
                    Why(WhyStack);
                    Sub(() => Plugin.QuickStack.Value);
                    // Stack range is a float clamped to 1..100 metres and only live under the
                    // QuickStack policy.
                    SliderRow(Loc.OptStackRange, ref y, 1f, 100f, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.StackRange.Value, 1f, 100f), v => Plugin.StackRange.Value = Mathf.Clamp(v, 1f, 100f), () => Policy.On(Optional.QuickStack), () => 100f, false);
                    Why(WhyStack);
                    break;
                // Tab 14: smelters and area pickup.
                case 14:
                    PolicyNote(ref y);
                    Head(Loc.SecFeatSmelters, ref y);
                    SwitchRow(Loc.OptSmelters, ref y, () => ModRegistry.Smelters.Value, v => ModRegistry.Smelters.Value = v, null, null);
                    Sub(() => ModRegistry.Smelters.Value);
                    SwitchRow(Loc.OptSmelterAuto, ref y, () => Plugin.SmelterAuto.Value, v => Plugin.SmelterAuto.Value = v, null, () => Policy.On(Optional.Smelters));
                    Why(WhyPolicy);
                    SwitchRow(Loc.OptSmelterMenu, ref y, () => Plugin.SmelterMenu.Value, v => Plugin.SmelterMenu.Value = v, null, null);
                    SwitchRow(Loc.OptSmelterShowAll, ref y, () => Plugin.SmelterShowAll.Value, v => Plugin.SmelterShowAll.Value = v, null, null);
                    SwitchRow(Loc.OptSmelterHover, ref y, () => Plugin.SmelterHover.Value, v => Plugin.SmelterHover.Value = v, null, null);
                    // The same smelter key entry is shown again in the key tab. A change in either
                    // place changes the other.
                    KeyRow(Loc.KeySmelterMenu, ref y, Plugin.SmelterKey, () => Plugin.SmelterMenu.Value, true);
                    // Nested notes: none when the menu and the use key are both on, one when only
                    // the use key is off, and another when the menu is off.
                    Why(() => Plugin.SmelterMenu.Value ? Plugin.SmelterUseKey.Value ? null : Loc.WhySmelterNoR : Loc.WhySmelterMenu);
                    Head(Loc.SecFeatArea, ref y);
                    SwitchRow(Loc.OptAreaPickup, ref y, () => Plugin.AreaPickup.Value, v => Plugin.AreaPickup.Value = v, null, () => Policy.On(Optional.AreaPickup));
                    Why(WhyPolicy);
                    Sub(() => Plugin.AreaPickup.Value);
                    // The radius is stored as whole metres clamped to 1..100.
                    SliderRow(Loc.OptAreaRadius, ref y, 1f, LinkGap, v => Mathf.RoundToInt(v) + " m", () => Mathf.Clamp(Plugin.AreaRadius.Value, 1f, 100f), v => Plugin.AreaRadius.Value = Mathf.Clamp(Mathf.RoundToInt(v), 1, 100), () => Policy.On(Optional.AreaPickup), () => LinkGap, false);
                    // This note is always shown and built each time from the current key label for
                    // scrolling down.
                    Why(() => "Same-name " + Loc.Key("key/down", "scroll down") + " = " + Loc.AreaPickupR + ".");
                    SwitchRow(Loc.OptAreaSame, ref y, () => Plugin.AreaSameItem.Value, v => Plugin.AreaSameItem.Value = v, null, () => Policy.On(Optional.AreaSame));
                    Why(() => Policy.On(Optional.AreaSame) ? Loc.WhyAreaSame : Loc.PolicyWhyOff);
                    KeyRow(Loc.KeyAreaPickup, ref y, Plugin.AreaKey, () => Plugin.AreaPickup.Value, true);
                    Why(() => Plugin.AreaPickup.Value ? null : Loc.WhyAreaPickup);
                    break;
                // Tab 6: crafting view and queue options and building highlight.
                case 6:
                    PolicyNote(ref y);
                    Head(Loc.SecCrafting, ref y);
                    SwitchRow(Loc.OptShowAll, ref y, () => Plugin.ShowAllRecipes.Value, v => Plugin.ShowAllRecipes.Value = v, null, () => Policy.On(Optional.CraftFilter));
                    Why(WhyPolicy);
                    ChoiceRow(Loc.OptCraftView, ref y, new[] { Loc.CraftViewList, Loc.CraftViewGrid }, () => Plugin.CraftView.Value, v => Plugin.CraftView.Value = v);
                    SwitchRow(Loc.OptCraftQueue, ref y, () => Plugin.CraftQueue.Value, v => Plugin.CraftQueue.Value = v, null, null);
                    SwitchRow(Loc.OptConfirmQueueExit, ref y, () => Plugin.CraftQueueConfirm.Value, v => Plugin.CraftQueueConfirm.Value = v, null, null);
                    SwitchRow(Loc.OptModTabSkin, ref y, () => Plugin.ModTabSkin.Value, v => Plugin.ModTabSkin.Value = v, null, null);
                    Head(Loc.SecBuilding, ref y);
                    SwitchRow(Loc.OptBuildHighlight, ref y, () => Plugin.BuildHighlight.Value, v => Plugin.BuildHighlight.Value = v, null, null);
                    break;
                // Tab 7: key bindings. Six quick and six action rows are always built, and rows
                // past the configured key count are shown inactive.
                case 7:
                    Head(Loc.KeysQuick, ref y);
                    for (int i = 0; i < 6; i++)
                    {
                        // The loop counter is copied because a for variable is shared by every
                        // closure made in the loop. Without the copy, every gate would see the
                        // final value 6 and all six rows would read as disabled.
                        int qi = i;
                        // QuickKeys[i] is indexed while the row is built, before the gate ever
                        // checks Length. QuickKeys must hold at least six entries or this line
                        // throws.
                        KeyRow(string.Format(Loc.KeyQuick, i + 1), ref y, Plugin.QuickKeys[i], () => qi < Plugin.QuickKeys.Length, false);
                        Why(() => OwnQuick() ? Loc.WhyOwnSlots : getSecSkip ? null : Loc.WhyNeedSlots);
                    }

                    // The toggle for quick slots follows the same Free() gate as the inventory
                    // rows.
                    KeyRow(Loc.KeyToggleQuick, ref y, Plugin.ToggleQuickSlots, () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.KeysAction, ref y);
                    for (int i = 0; i < 6; i++)
                    {
                        int ai = i;
                        // The same rule applies here: ActionKeys needs at least six entries,
                        // because it is indexed directly while the gate is only evaluated later.
                        KeyRow(string.Format(Loc.ActionSlot, i + 1), ref y, Plugin.ActionKeys[i], () => ai < Plugin.ActionKeys.Length, false);
                        Why(() => OwnActions() ? Loc.WhyOwnActionSlots : Loc.WhyNeedActionSlots);
                    }

                    Head(Loc.SecInventory, ref y);
                    KeyRow(Loc.KeyLock, ref y, Plugin.LockKey, () => Free(), true);
                    Why(WhyEaqs);
                    KeyRow(Loc.KeyUseOnTarget, ref y, Plugin.UseOnTargetKey, () => Policy.On(Optional.UseOnTarget), true);
                    Why(() => Policy.On(Optional.UseOnTarget) ? null : Loc.WhyUseOnTarget);
                    KeyRow(Loc.KeySearch, ref y, Plugin.SearchKey, null, false);
                    KeyRow(Loc.KeyTrash, ref y, Plugin.TrashKey, () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.KeysChests, ref y);
                    // Chest keys 0..3 are put all, put similar, take all and take similar, in that
                    // order. ChestKeys needs four entries.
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
                        // Index 0 is sort by name, 1 by weight and 2 by category. SortKeys must
                        // hold at least three entries.
                        KeyRow(i == 0 ? Loc.SortName : i == 1 ? Loc.SortWeight : Loc.SortCategory, ref y, Plugin.SortKeys[i], () => QSlots.CanRows(), false);
                        Why(() => getSecSkip ? null : Loc.WhyNeedSlots);
                    }

                    Head(Loc.KeysSortChest, ref y);
                    for (int i = 0; i < 3; i++)
                    {
                        // Chest sorting uses the same three labels in the same order.
                        // ChestSortKeys needs three entries.
                        KeyRow(i == 0 ? Loc.SortName : i == 1 ? Loc.SortWeight : Loc.SortCategory, ref y, Plugin.ChestSortKeys[i], () => Free(), false);
                        Why(WhyEaqs);
                    }

                    Head(Loc.SecStacking, ref y);
                    // Stack keys 0..2 are quick stack, restock and consolidate. Each has its own
                    // gate.
                    KeyRow(Loc.RsQuickStack, ref y, Plugin.StackKeys[0], () => Policy.On(Optional.QuickStack), false);
                    Why(WhyStack);
                    KeyRow(Loc.RsRestock, ref y, Plugin.StackKeys[1], () => Policy.On(Optional.Restock), false);
                    Why(WhyStack);
                    KeyRow(Loc.RsConsolidate, ref y, Plugin.StackKeys[2], () => Free(), false);
                    Why(WhyEaqs);
                    Head(Loc.SecHarvest, ref y);
                    // This is the same entry and the same note as on the smelter tab, repeated
                    // here so all keys appear in one place.
                    KeyRow(Loc.KeySmelterMenu, ref y, Plugin.SmelterKey, () => Plugin.SmelterMenu.Value, true);
                    Why(() => Plugin.SmelterMenu.Value ? Plugin.SmelterUseKey.Value ? null : Loc.WhySmelterNoR : Loc.WhySmelterMenu);
                    KeyRow(Loc.KeyAreaPickup, ref y, Plugin.AreaKey, () => Plugin.AreaPickup.Value, true);
                    Why(() => Plugin.AreaPickup.Value ? null : Loc.WhyAreaPickup);
                    // The modifier entry can be null even while the mod is present. It is checked
                    // so no row is built around a null entry.
                    if (Bbh.On && Bbh.Modifier != null)
                    {
                        Section("keys-bbh", "BowsBeforeHoes", Loc.KeysModNote, ref y);
                        KeyRow(Loc.KeyBbhPick, ref y, Bbh.Modifier, null, true);
                    }

                    // Both the hold entry and the slot array must exist before any quiver key row
                    // is added.
                    if (Quiver.On && Quiver.HoldEntry != null && Quiver.SlotEntries != null)
                    {
                        Section("keys-ba", "BetterArchery", Loc.KeysModNote, ref y);
                        KeyRow(Loc.KeyQuiverHold, ref y, Quiver.HoldEntry, null, true);
                        // Null slot entries are skipped, but numbering follows the array index. A
                        // gap leaves a missing number rather than shifting the rest down.
                        for (int i = 0; i < Quiver.SlotEntries.Length; i++)
                        {
                            if (Quiver.SlotEntries[i] != null)
                                KeyRow(string.Format(Loc.KeyQuiverSlot, i + 1), ref y, Quiver.SlotEntries[i], null, true);
                        }
                    }

                    // Key rows registered by other mods through the API come after the built-in
                    // ones.
                    ApiKeys(ref y);
                    Head(OwnerTalmevik, ref y);
                    KeyRow(Loc.KeySettings, ref y, Prefs.SettingsKey, null, false);
                    KeyRow(Loc.KeyMods, ref y, Plugin.ModsKey, null, false);
                    KeyRow(Loc.KeyPing, ref y, Plugin.PingKey, null, false);
                    break;
                // Tabs 9 and 10 are each built by their own method.
                case 9:
                    AddonsTab(ref y);
                    break;
                case 10:
                    ServerTab(ref y);
                    break;
                default:
                    ModsTab(ref y);
                    break;
            }
        }
    }
}
