/*
 * Exposes each settings control as a small group of methods on one shared Bindings object. Each
 * group has a getter and a setter for the value, and where needed a Format method for the label
 * text, a Usable test that says whether the control is enabled, a Why method with the reason shown
 * when it is not, or a Max for a slider limit. The object holds no state: getters read and setters
 * write the Value of entries reached through Policy, Prefs, Plugin or Loc. Slider setters mostly
 * snap the float to the step the matching Format method displays. Index setters usually cast the
 * index straight to an enum. Where a Why pairs with a Usable, it tests the same conditions in the
 * same order, so the reason names the first unmet condition.
 */
using System;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Net;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        private sealed partial class Bindings
        {
            /// <summary>
            /// The single shared instance. The class has no instance fields, so this object carries
            /// no state of its own, and binding to it is the same as binding to the settings
            /// entries it reads and writes.
            /// </summary>
            public static readonly Bindings Instance = new Bindings();

            /// <summary>
            /// Slider label for the ore range. The slider float rounds to a whole number before a
            /// space and Loc.M are appended, so 37.6 shows as 38. It formats the value it is given,
            /// not the stored one, so it can label a slider position before SetOreRange stores it.
            /// </summary>
            internal string FormatOreRange(float v)
            {
                return Mathf.RoundToInt(v) + " " + Loc.M;
            }

            internal float GetOreRange()
            {
                return Policy.CfgOreRange.Value;
            }

            /// <summary>
            /// Stores the range snapped to a whole number, matching what FormatOreRange shows.
            /// Mathf.Round sends halves to the even integer, so 12.5 stores 12 and 13.5 stores 14.
            /// </summary>
            internal void SetOreRange(float v)
            {
                Policy.CfgOreRange.Value = Mathf.Round(v);
            }

            /// <summary>
            /// The range control is enabled only when Enforced() holds and the policy's ore
            /// detection flag is on. Either one being false disables it.
            /// </summary>
            internal bool OreRangeUsable()
            {
                return Enforced() && Policy.CfgOreDetect.Value;
            }

            /// <summary>
            /// Tests Enforced() first, in the same order as OreRangeUsable, so when both conditions
            /// fail the reason names the enforce option rather than the ore option. Once Enforced()
            /// holds, the only remaining cause is CfgOreDetect being off.
            /// </summary>
            internal string OreRangeWhy()
            {
                return !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptOre);
            }

            /// <summary>
            /// Plain pass-through pair: the getter returns the policy entry and the setter stores
            /// the checkbox state unchanged, with no dependency on other settings. The toggles from
            /// here through SetClock have the same shape.
            /// </summary>
            internal bool GetSmelterAuto()
            {
                return Policy.CfgSmelterAuto.Value;
            }

            internal void SetSmelterAuto(bool v)
            {
                Policy.CfgSmelterAuto.Value = v;
            }

            internal bool GetLiveMarks()
            {
                return Policy.CfgLiveMarks.Value;
            }

            internal void SetLiveMarks(bool v)
            {
                Policy.CfgLiveMarks.Value = v;
            }

            internal bool GetCoordinates()
            {
                return Policy.CfgCoordinates.Value;
            }

            internal void SetCoordinates(bool v)
            {
                Policy.CfgCoordinates.Value = v;
            }

            internal bool GetHealthNumbers()
            {
                return Policy.CfgHealthNumbers.Value;
            }

            internal void SetHealthNumbers(bool v)
            {
                Policy.CfgHealthNumbers.Value = v;
            }

            internal bool GetChestPreview()
            {
                return Policy.CfgChestPreview.Value;
            }

            internal void SetChestPreview(bool v)
            {
                Policy.CfgChestPreview.Value = v;
            }

            internal bool GetHoverTimers()
            {
                return Policy.CfgHoverTimers.Value;
            }

            internal void SetHoverTimers(bool v)
            {
                Policy.CfgHoverTimers.Value = v;
            }

            internal bool GetCompass()
            {
                return Policy.CfgCompass.Value;
            }

            internal void SetCompass(bool v)
            {
                Policy.CfgCompass.Value = v;
            }

            internal bool GetClock()
            {
                return Policy.CfgClock.Value;
            }

            internal void SetClock(bool v)
            {
                Policy.CfgClock.Value = v;
            }

            /// <summary>
            /// Turns the stored radar mode into a dropdown index by its position in
            /// SettingsView.RadarOrder, so the dropdown follows RadarOrder's order, not the enum's.
            /// Array.IndexOf returns -1 when the stored mode is not in the array.
            /// </summary>
            internal int GetRadarIndex()
            {
                return Array.IndexOf(SettingsView.RadarOrder, Policy.CfgRadar.Value);
            }

            /// <summary>
            /// The reverse of GetRadarIndex. i must lie within RadarOrder's bounds, because an
            /// index outside it throws IndexOutOfRangeException instead of storing anything.
            /// </summary>
            internal void SetRadarIndex(int i)
            {
                Policy.CfgRadar.Value = SettingsView.RadarOrder[i];
            }

            /// <summary>
            /// Same label rule as FormatOreRange: a whole number, a space, then Loc.M.
            /// </summary>
            internal string FormatRadarRange(float v)
            {
                return Mathf.RoundToInt(v) + " " + Loc.M;
            }

            internal float GetRadarRange()
            {
                return Policy.CfgRadarRange.Value;
            }

            /// <summary>
            /// Whole-number snap with round-half-to-even, the same rule as SetOreRange.
            /// </summary>
            internal void SetRadarRange(float v)
            {
                Policy.CfgRadarRange.Value = Mathf.Round(v);
            }

            /// <summary>
            /// Enabled when Enforced() holds and the radar mode is anything other than Off.
            /// RadarMonstersUsable makes the same test, so the two radar controls enable and
            /// disable together.
            /// </summary>
            internal bool RadarRangeUsable()
            {
                return Enforced() && Policy.CfgRadar.Value != Policy.RadarMode.Off;
            }

            /// <summary>
            /// Checks Enforced() first to match RadarRangeUsable, then falls back to the radar
            /// option as the only other reason.
            /// </summary>
            internal string RadarRangeWhy()
            {
                return !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptRadar);
            }

            internal bool GetRadarMonsters()
            {
                return Policy.CfgRadarMonsters.Value;
            }

            internal void SetRadarMonsters(bool v)
            {
                Policy.CfgRadarMonsters.Value = v;
            }

            /// <summary>
            /// Identical test to RadarRangeUsable, so a radar mode of Off disables both controls.
            /// </summary>
            internal bool RadarMonstersUsable()
            {
                return Enforced() && Policy.CfgRadar.Value != Policy.RadarMode.Off;
            }

            internal string RadarMonstersWhy()
            {
                return !Enforced() ? Need(Loc.SrvOptEnforce) : Need(Loc.SrvOptRadar);
            }

            internal float GetScale()
            {
                return Prefs.Scale.Value;
            }

            internal void SetScale(float v)
            {
                // Snapping is left to SettingsView.Snap rather than rounded here as the other
                // sliders are.
                Prefs.Scale.Value = SettingsView.Snap(v);
            }

            /// <summary>
            /// Shows the scale factor as a whole percentage, so 1.25 becomes 125% and 0.876 rounds
            /// to 88%. The rounding is only for display.
            /// </summary>
            internal string FormatScale(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetModsScale()
            {
                return Plugin.ModsScale.Value;
            }

            /// <summary>
            /// Snaps to steps of 0.05 by scaling by 20, rounding and dividing back. For example,
            /// 1.13 times 20 is 22.6, which rounds to 23, and 23 / 20 stores 1.15.
            /// </summary>
            internal void SetModsScale(float v)
            {
                Plugin.ModsScale.Value = Mathf.Round(v * 20f) / 20f;
            }

            internal float GetOpacity()
            {
                return Prefs.Opacity.Value;
            }

            /// <summary>
            /// Snaps to steps of 0.01 the same way with a factor of 100, so 0.456 becomes 45.6,
            /// rounds to 46 and stores 0.46.
            /// </summary>
            internal void SetOpacity(float v)
            {
                Prefs.Opacity.Value = Mathf.Round(v * 100f) / 100f;
            }

            /// <summary>
            /// The checkbox is on only for the TalmeVik style. Any other CursorStyle value, not
            /// just System, reads as off.
            /// </summary>
            internal bool GetModCursor()
            {
                return Plugin.CursorStyle.Value == Plugin.CursorKind.TalmeVik;
            }

            /// <summary>
            /// Maps the checkbox back to one of two styles, so unchecking stores System whatever
            /// style was stored before.
            /// </summary>
            internal void SetModCursor(bool v)
            {
                Plugin.CursorStyle.Value = v ? Plugin.CursorKind.TalmeVik : Plugin.CursorKind.System;
            }

            internal string FormatCursorSize(float v)
            {
                // This label has to match the setter's rule, so the text shows what will actually
                // be stored. Under 22 it reads as the system cursor; otherwise it shows the
                // same multiple of 4.
                return v < 22f ? Loc.CursorSystem : Mathf.RoundToInt(v / 4f) * 4 + " px";
            }

            /// <summary>
            /// A stored size of 0 or below means the system cursor, and the slider is given 20 for
            /// it. Since 20 is under 22, FormatCursorSize labels that position as the system cursor
            /// and SetCursorSize would store 0 again, so the round trip is stable.
            /// </summary>
            internal float GetCursorSize()
            {
                return Plugin.CursorSize.Value <= 0 ? 20f : Plugin.CursorSize.Value;
            }

            internal void SetCursorSize(float v)
            {
                // Slider values under 22 are stored as 0, which is the system cursor. Other
                // values snap to a multiple of 4. For example 22 / 4 = 5.5, which rounds to 6 and
                // gives 24. Mathf.RoundToInt sends halves to the even integer, so 18 / 4 = 4.5
                // gives 4, which is 16.
                Plugin.CursorSize.Value = v < 22f ? 0 : Mathf.RoundToInt(v / 4f) * 4;
            }

            /// <summary>
            /// Same test as GetModCursor: the size slider is enabled only while the TalmeVik cursor
            /// is selected, and CursorSizeWhy names the mod cursor option.
            /// </summary>
            internal bool CursorSizeUsable()
            {
                return Plugin.CursorStyle.Value == Plugin.CursorKind.TalmeVik;
            }

            internal string CursorSizeWhy()
            {
                return Need(Loc.OptModCursor);
            }

            /// <summary>
            /// The dropdown index is the enum's underlying integer, so the entries must be listed
            /// in RarityStyle's value order.
            /// </summary>
            internal int GetRarityLook()
            {
                return (int)Plugin.RarityLook.Value;
            }

            /// <summary>
            /// Casts the index straight to RarityStyle with no range check. An index past the last
            /// entry stores an enum value with no name rather than failing.
            /// </summary>
            internal void SetRarityLook(int i)
            {
                Plugin.RarityLook.Value = (Plugin.RarityStyle)i;
            }

            /// <summary>
            /// Reports whether the gradient style is chosen. RarityHeightUsable and
            /// RarityStrengthUsable make the same comparison, so the two gradient sliders follow
            /// it.
            /// </summary>
            internal bool RarityGradientOn()
            {
                return Plugin.RarityLook.Value == Plugin.RarityStyle.Gradient;
            }

            internal string FormatRarityHeight(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetRarityHeight()
            {
                return Plugin.RarityHeight.Value;
            }

            /// <summary>
            /// Stores the slider value unsnapped, so the stored height can carry more precision
            /// than FormatRarityHeight shows. For example, 0.437 is kept as is but labelled 44%.
            /// </summary>
            internal void SetRarityHeight(float v)
            {
                Plugin.RarityHeight.Value = v;
            }

            internal bool RarityHeightUsable()
            {
                return Plugin.RarityLook.Value == Plugin.RarityStyle.Gradient;
            }

            /// <summary>
            /// Uses Loc.WhyOnlyWith as a format string with Loc.RarityGradient as argument 0, so
            /// the reason text names the gradient style.
            /// </summary>
            internal string RarityHeightWhy()
            {
                return string.Format(Loc.WhyOnlyWith, Loc.RarityGradient);
            }

            internal string FormatRarityStrength(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetRarityStrength()
            {
                return Plugin.RarityStrength.Value;
            }

            internal void SetRarityStrength(float v)
            {
                // Also stored unsnapped, like SetRarityHeight, while the label still rounds to a
                // whole percent.
                Plugin.RarityStrength.Value = v;
            }

            internal bool RarityStrengthUsable()
            {
                return Plugin.RarityLook.Value == Plugin.RarityStyle.Gradient;
            }

            internal string RarityStrengthWhy()
            {
                return string.Format(Loc.WhyOnlyWith, Loc.RarityGradient);
            }

            internal bool GetHideRarityNames()
            {
                return Plugin.HideRarityNames.Value;
            }

            internal void SetHideRarityNames(bool v)
            {
                Plugin.HideRarityNames.Value = v;
            }

            internal bool GetCenterWindows()
            {
                return Plugin.CenterWindows.Value;
            }

            internal void SetCenterWindows(bool v)
            {
                Plugin.CenterWindows.Value = v;
            }

            internal bool GetMenuClickClose()
            {
                return Plugin.MenuClickClose.Value;
            }

            internal void SetMenuClickClose(bool v)
            {
                Plugin.MenuClickClose.Value = v;
            }

            /// <summary>
            /// Folds two settings into one dropdown. Index 2 stands for Prefs.MainMenu.On being
            /// off; while the menu is on, the index is MainMenuLayout's integer value, which is 0
            /// or 1 when the layout was written through SetMainMenuLayout.
            /// </summary>
            internal int GetMainMenuLayout()
            {
                return !Prefs.MainMenu.On.Value ? 2 : (int)Plugin.MainMenuLayout.Value;
            }

            internal void SetMainMenuLayout(int i)
            {
                // Index 0 or 1 turns the menu on, and 2 or higher turns it off.
                Prefs.MainMenu.On.Value = i < 2;
                // The layout is written only for 0 or 1. Picking 2 keeps the stored layout
                // unchanged instead of casting 2 into MenuSide.
                if (i < 2)
                {
                    Plugin.MainMenuLayout.Value = (Plugin.MenuSide)i;
                }
            }

            internal bool GetMenuLogo()
            {
                return Plugin.MenuLogo.Value;
            }

            internal void SetMenuLogo(bool v)
            {
                Plugin.MenuLogo.Value = v;
            }

            /// <summary>
            /// The logo option applies only while the menu is on. MenuLogoWhy returns one fixed
            /// reason for that single condition.
            /// </summary>
            internal bool MenuLogoUsable()
            {
                return Prefs.MainMenu.On.Value;
            }

            internal string MenuLogoWhy()
            {
                return Loc.WhyMenuVanilla;
            }

            internal bool GetMenuMiddle()
            {
                return Plugin.MenuMiddle.Value;
            }

            internal void SetMenuMiddle(bool v)
            {
                Plugin.MenuMiddle.Value = v;
            }

            /// <summary>
            /// Needs three things at once: the menu on, layout value 0 and the logo off. For
            /// example, with the menu on, layout 0 and the logo on, the result is false.
            /// </summary>
            internal bool MenuMiddleUsable()
            {
                return Prefs.MainMenu.On.Value && (int)Plugin.MainMenuLayout.Value == 0 && !Plugin.MenuLogo.Value;
            }

            internal string MenuMiddleWhy()
            {
                // Walks the same three conditions in priority order: menu off first, then logo on,
                // and only then the layout, which it names through Loc.MenuLayCenter. With the
                // menu off and the logo on, the menu-off reason wins.
                return !Prefs.MainMenu.On.Value ? Loc.WhyMenuVanilla : Plugin.MenuLogo.Value ? Loc.WhyMenuLogo : string.Format(Loc.WhyOnlyWith, Loc.MenuLayCenter);
            }

            internal bool GetMenuModExtras()
            {
                return Plugin.MenuModExtras.Value;
            }

            internal void SetMenuModExtras(bool v)
            {
                Plugin.MenuModExtras.Value = v;
            }

            internal string FormatWindowGap(float v)
            {
                // A bare whole number with no unit; 7.6 shows 8.
                return Mathf.RoundToInt(v).ToString();
            }

            internal float GetWindowGap()
            {
                return Plugin.WindowGap.Value;
            }

            internal void SetWindowGap(float v)
            {
                // Whole-number snap, so the stored gap matches the label.
                Plugin.WindowGap.Value = Mathf.Round(v);
            }

            internal bool WindowGapUsable()
            {
                // The gap slider depends only on CenterWindows, and WindowGapWhy names that
                // option.
                return Plugin.CenterWindows.Value;
            }

            internal float WindowGapMax()
            {
                // Gives the slider its upper limit from InventoryView.MaxGap rather than from a
                // constant here.
                return InventoryView.MaxGap;
            }

            internal string WindowGapWhy()
            {
                return Need(Loc.OptCenterWindows);
            }

            /// <summary>
            /// Plain pass-through toggles through SetNoCostStations, each with no dependency on any
            /// other setting.
            /// </summary>
            internal bool GetProfile()
            {
                return Plugin.Profile.Value;
            }

            internal void SetProfile(bool v)
            {
                Plugin.Profile.Value = v;
            }

            internal bool GetCellNumbers()
            {
                return Plugin.CellNumbers.Value;
            }

            internal void SetCellNumbers(bool v)
            {
                Plugin.CellNumbers.Value = v;
            }

            internal bool GetDebugLog()
            {
                return Plugin.DebugLog.Value;
            }

            internal void SetDebugLog(bool v)
            {
                Plugin.DebugLog.Value = v;
            }

            internal bool GetNoCostStations()
            {
                return Plugin.NoCostStations.Value;
            }

            internal void SetNoCostStations(bool v)
            {
                Plugin.NoCostStations.Value = v;
            }

            internal void SetLanguage(int i)
            {
                // Guarded by SettingsView.Usable. When it is false, the call returns without
                // writing anything.
                if (!SettingsView.Usable)
                {
                    return;
                }
                // Index 0 is an extra first entry that stores an empty string instead of a
                // language code. The other indexes are shifted by one, so index 3 stores the code
                // of Loc.Langs[2]. A negative i, or one past the number of languages, throws on
                // the Langs lookup.
                Loc.Setting.Value = i == 0 ? "" : Loc.Langs[i - 1].Code;
            }

            internal bool GetHudQuickSlots()
            {
                return Plugin.HudQuickSlots.Value;
            }

            internal void SetHudQuickSlots(bool v)
            {
                Plugin.HudQuickSlots.Value = v;
            }

            internal bool GetHudActionSlots()
            {
                return Plugin.HudActionSlots.Value;
            }

            internal void SetHudActionSlots(bool v)
            {
                Plugin.HudActionSlots.Value = v;
            }

            internal bool HudActionSlotsUsable()
            {
                // Enabled only when SettingsView.Own() holds and at least one action slot exists.
                // With ActionCount at 0, the control is disabled even under Own().
                return SettingsView.Own() && Slots.ActionCount > 0;
            }

            internal string HudActionSlotsWhy()
            {
                // Own() is checked first, in the same order as HudActionSlotsUsable, so the
                // WhyModel text takes priority over the action-off text.
                return !SettingsView.Own() ? SettingsView.WhyModel() : Loc.WhyActionOff;
            }

            internal bool GetHudHideEmpty()
            {
                return Plugin.HudHideEmpty.Value;
            }

            internal void SetHudHideEmpty(bool v)
            {
                Plugin.HudHideEmpty.Value = v;
            }

            internal string HudHideEmptyWhy()
            {
                // Picks its reason from Foreign. When Foreign.Inventory is set, the text comes
                // from Foreign.Why; otherwise it is the action-off text.
                return Foreign.Inventory ? Foreign.Why : Loc.WhyActionOff;
            }

            internal bool GetRadialSlots()
            {
                return Plugin.RadialSlots.Value;
            }

            internal void SetRadialSlots(bool v)
            {
                Plugin.RadialSlots.Value = v;
            }

            internal bool RadialSlotsUsable()
            {
                // Enabled when either slot kind has at least one slot. Only both counts being 0
                // disables it.
                return Slots.QuickCount > 0 || Slots.ActionCount > 0;
            }

            internal string RadialSlotsWhy()
            {
                return Loc.WhyNoSlots;
            }

            internal bool GetStatusRight()
            {
                return Plugin.StatusRight.Value;
            }

            internal void SetStatusRight(bool v)
            {
                Plugin.StatusRight.Value = v;
            }

            internal bool GetStatusSplit()
            {
                return Plugin.StatusSplit.Value;
            }

            internal void SetStatusSplit(bool v)
            {
                Plugin.StatusSplit.Value = v;
            }

            internal int GetStatusTimers()
            {
                return (int)Plugin.StatusTimers.Value;
            }

            /// <summary>
            /// Enum-cast index with no range check, like SetRarityLook, so TimerOrder's value order
            /// is the dropdown order.
            /// </summary>
            internal void SetStatusTimers(int i)
            {
                Plugin.StatusTimers.Value = (Plugin.TimerOrder)i;
            }

            internal bool GetStatusIcons()
            {
                return Plugin.StatusIcons.Value;
            }

            internal void SetStatusIcons(bool v)
            {
                Plugin.StatusIcons.Value = v;
            }

            internal bool GetStatusIconNames()
            {
                return Plugin.StatusIconNames.Value;
            }

            internal void SetStatusIconNames(bool v)
            {
                Plugin.StatusIconNames.Value = v;
            }

            internal bool StatusIconNamesUsable()
            {
                // The three status icon options below depend only on StatusIcons and give it as
                // their reason.
                return Plugin.StatusIcons.Value;
            }

            internal string StatusIconNamesWhy()
            {
                return Need(Loc.OptStatusIcons);
            }

            internal string FormatStatusIconSize(float v)
            {
                return Mathf.RoundToInt(v) + " px";
            }

            internal float GetStatusIconSize()
            {
                return Plugin.StatusIconSize.Value;
            }

            internal void SetStatusIconSize(float v)
            {
                // Rounds to a whole pixel count, matching the px label; 23.5 stores 24 under
                // round-half-to-even.
                Plugin.StatusIconSize.Value = Mathf.RoundToInt(v);
            }

            internal bool StatusIconSizeUsable()
            {
                return Plugin.StatusIcons.Value;
            }

            internal string StatusIconSizeWhy()
            {
                return Need(Loc.OptStatusIcons);
            }

            internal int GetStatusIconsWide()
            {
                // A bool shown as a two-entry choice: false is index 0 and true is index 1.
                return Plugin.StatusIconsWide.Value ? 1 : 0;
            }

            internal void SetStatusIconsWide(int i)
            {
                // Only index 1 stores true. Index 0 and any other value store false.
                Plugin.StatusIconsWide.Value = i == 1;
            }

            internal bool StatusIconsWideUsable()
            {
                return Plugin.StatusIcons.Value;
            }

            internal string StatusIconsWideWhy()
            {
                return Need(Loc.OptStatusIcons);
            }

            internal bool GetHealthCapacity()
            {
                return Plugin.HealthCapacity.Value;
            }

            internal void SetHealthCapacity(bool v)
            {
                Plugin.HealthCapacity.Value = v;
            }

            internal bool HealthKeepSpaceUsable()
            {
                // Keep-space depends on HealthCapacity being on and has no Why method.
                return Plugin.HealthCapacity.Value;
            }

            internal bool GetHealthKeepSpace()
            {
                return Plugin.HealthKeepSpace.Value;
            }

            internal void SetHealthKeepSpace(bool v)
            {
                Plugin.HealthKeepSpace.Value = v;
            }

            internal bool GetStaminaCapacity()
            {
                return Plugin.StaminaCapacity.Value;
            }

            internal void SetStaminaCapacity(bool v)
            {
                Plugin.StaminaCapacity.Value = v;
            }

            internal bool GetEitrCapacity()
            {
                return Plugin.EitrCapacity.Value;
            }

            internal void SetEitrCapacity(bool v)
            {
                Plugin.EitrCapacity.Value = v;
            }

            internal int GetTextEdge()
            {
                // TextEdge is stored as the index itself, with no enum in between.
                return Plugin.TextEdge.Value;
            }

            internal void SetTextEdge(int i)
            {
                Plugin.TextEdge.Value = i;
            }

            internal string FormatTextEdgeSize(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetTextEdgeSize()
            {
                return Plugin.TextEdgeSize.Value;
            }

            internal void SetTextEdgeSize(float v)
            {
                // Stored unsnapped, unlike SetTextEdgeAlpha, which snaps to 0.05.
                Plugin.TextEdgeSize.Value = v;
            }

            internal bool TextEdgeSizeUsable()
            {
                // Any TextEdge above 0 enables this control and the next two. A value of 0 or
                // below disables all three with the same reason.
                return Plugin.TextEdge.Value > 0;
            }

            internal string TextEdgeSizeWhy()
            {
                return Need(Loc.OptTextEdge);
            }

            internal string FormatTextEdgeAlpha(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetTextEdgeAlpha()
            {
                return Plugin.TextEdgeAlpha.Value;
            }

            internal void SetTextEdgeAlpha(float v)
            {
                // Steps of 0.05: 0.62 times 20 is 12.4, which rounds to 12, so 0.6 is stored and
                // labelled 60%.
                Plugin.TextEdgeAlpha.Value = Mathf.Round(v * 20f) / 20f;
            }

            internal bool TextEdgeAlphaUsable()
            {
                return Plugin.TextEdge.Value > 0;
            }

            internal string TextEdgeAlphaWhy()
            {
                return Need(Loc.OptTextEdge);
            }

            internal bool GetWindowTextEdge()
            {
                return Plugin.WindowTextEdge.Value;
            }

            internal void SetWindowTextEdge(bool v)
            {
                Plugin.WindowTextEdge.Value = v;
            }

            internal bool WindowTextEdgeUsable()
            {
                return Plugin.TextEdge.Value > 0;
            }

            internal string WindowTextEdgeWhy()
            {
                return Need(Loc.OptTextEdge);
            }

            internal bool GetAlertFlash()
            {
                return Plugin.AlertFlash.Value;
            }

            internal void SetAlertFlash(bool v)
            {
                Plugin.AlertFlash.Value = v;
            }

            internal bool GetHoverPanel()
            {
                return Plugin.HoverPanel.Value;
            }

            internal void SetHoverPanel(bool v)
            {
                Plugin.HoverPanel.Value = v;
            }

            internal int GetBuilderLook()
            {
                return (int)Plugin.BuilderLook.Value;
            }

            internal void SetBuilderLook(int i)
            {
                // Enum-cast index pair with no range check; BuilderStyle's value order is the
                // dropdown order.
                Plugin.BuilderLook.Value = (Plugin.BuilderStyle)i;
            }

            internal bool BuilderLookUsable()
            {
                // global:: starts the lookup at the root namespace, so this reads the top-level
                // Hud type's static s_showBuildPieceAuthor even if a type named Hud is visible
                // from LanlaNia.Inv.
                return global::Hud.s_showBuildPieceAuthor;
            }

            internal string BuilderLookWhy()
            {
                return Loc.WhyBuilder;
            }

            internal int GetTimerStyle()
            {
                return (int)Plugin.TimerStyle.Value;
            }

            internal void SetTimerStyle(int i)
            {
                // Enum cast again, so TimerLook's value order sets the dropdown order.
                Plugin.TimerStyle.Value = (Plugin.TimerLook)i;
            }

            internal bool GetHideMinimap()
            {
                return Plugin.HideMinimap.Value;
            }

            internal void SetHideMinimap(bool v)
            {
                Plugin.HideMinimap.Value = v;
            }

            /// <summary>
            /// Boss and enemy health both cast through BossHpMode, so their dropdowns share the
            /// same index order.
            /// </summary>
            internal int GetBossHealth()
            {
                return (int)Plugin.BossHealth.Value;
            }

            internal void SetBossHealth(int i)
            {
                Plugin.BossHealth.Value = (Plugin.BossHpMode)i;
            }

            internal bool BossHealthUsable()
            {
                // The boss, target and enemy health controls all depend on Policy.CanHealthNumbers
                // and have no Why method here.
                return Policy.CanHealthNumbers;
            }

            internal string FormatBossMaxStars(float v)
            {
                return Mathf.RoundToInt(v).ToString();
            }

            internal float GetBossMaxStars()
            {
                return Plugin.BossMaxStars.Value;
            }

            internal void SetBossMaxStars(float v)
            {
                // Stored as a whole star count, matching FormatBossMaxStars.
                Plugin.BossMaxStars.Value = Mathf.RoundToInt(v);
            }

            internal bool GetTargetHealth()
            {
                return Plugin.TargetHealth.Value;
            }

            internal void SetTargetHealth(bool v)
            {
                Plugin.TargetHealth.Value = v;
            }

            internal bool TargetHealthUsable()
            {
                return Policy.CanHealthNumbers;
            }

            internal bool GetEnemyNames()
            {
                return Plugin.EnemyNames.Value;
            }

            internal void SetEnemyNames(bool v)
            {
                Plugin.EnemyNames.Value = v;
            }

            internal string FormatEnemyNameScale(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetEnemyNameScale()
            {
                return Plugin.EnemyNameScale.Value;
            }

            internal void SetEnemyNameScale(float v)
            {
                // Snaps to 0.05 like the other scale sliders: 1.27 gives 25.4, which rounds to 25
                // and stores 1.25.
                Plugin.EnemyNameScale.Value = Mathf.Round(v * 20f) / 20f;
            }

            internal bool GetEnemyNameBack()
            {
                // Reports off while compact mode is on, without changing the stored EnemyNameBack,
                // so turning compact off shows the saved choice again.
                return !Plugin.EnemyCompact.Value && Plugin.EnemyNameBack.Value;
            }

            internal void SetEnemyNameBack(bool v)
            {
                // Writes the stored flag whatever the compact setting, while EnemyNameBackUsable
                // disables the control in compact mode.
                Plugin.EnemyNameBack.Value = v;
            }

            internal bool EnemyNameBackUsable()
            {
                return !Plugin.EnemyCompact.Value;
            }

            internal string EnemyNameBackWhy()
            {
                return Loc.WhyCompact;
            }

            internal bool GetEnemyNameDecor()
            {
                // Same masking by EnemyCompact as GetEnemyNameBack, keeping the stored decor
                // choice intact.
                return !Plugin.EnemyCompact.Value && Plugin.EnemyNameDecor.Value;
            }

            internal void SetEnemyNameDecor(bool v)
            {
                Plugin.EnemyNameDecor.Value = v;
            }

            internal bool EnemyNameDecorUsable()
            {
                return !Plugin.EnemyCompact.Value;
            }

            internal string EnemyNameDecorWhy()
            {
                return Loc.WhyCompact;
            }

            internal int GetEnemyHealth()
            {
                return (int)Plugin.EnemyHealth.Value;
            }

            internal void SetEnemyHealth(int i)
            {
                // Same BossHpMode cast as SetBossHealth, with no range check.
                Plugin.EnemyHealth.Value = (Plugin.BossHpMode)i;
            }

            internal bool EnemyHealthUsable()
            {
                return Policy.CanHealthNumbers;
            }

            internal bool GetHealthInside()
            {
                return Plugin.HealthInside.Value;
            }

            internal void SetHealthInside(bool v)
            {
                Plugin.HealthInside.Value = v;
            }

            internal bool GetEnemyCompact()
            {
                return Plugin.EnemyCompact.Value;
            }

            internal void SetEnemyCompact(bool v)
            {
                Plugin.EnemyCompact.Value = v;
            }

            internal string FormatMaxStars(float v)
            {
                return Mathf.RoundToInt(v).ToString();
            }

            internal float GetMaxStars()
            {
                return Plugin.MaxStars.Value;
            }

            internal void SetMaxStars(float v)
            {
                // Whole star count; 2.5 stores 2 under round-half-to-even.
                Plugin.MaxStars.Value = Mathf.RoundToInt(v);
            }

            internal int GetEnemyStarAlign()
            {
                // Maps the alignment to 0, 1 or 2 by explicit comparisons instead of a cast, so
                // the dropdown order does not depend on StarAlign's values. Any value that is
                // neither Left nor Center reads as 2.
                return Plugin.EnemyStarAlign.Value == Plugin.StarAlign.Left ? 0 : Plugin.EnemyStarAlign.Value == Plugin.StarAlign.Center ? 1 : 2;
            }

            internal void SetEnemyStarAlign(int i)
            {
                // Reverse mapping: 0 is Left, 1 is Center, and every other index, including
                // negatives, stores Right.
                Plugin.EnemyStarAlign.Value = i == 0 ? Plugin.StarAlign.Left : i == 1 ? Plugin.StarAlign.Center : Plugin.StarAlign.Right;
            }

            internal bool GetPlayerBars()
            {
                return Plugin.PlayerBars.Value;
            }

            internal void SetPlayerBars(bool v)
            {
                Plugin.PlayerBars.Value = v;
            }

            internal bool PlayerPvpColorsUsable()
            {
                // PvP colors depend on PlayerBars being on; no Why method is given.
                return Plugin.PlayerBars.Value;
            }

            internal bool GetPlayerPvpColors()
            {
                return Plugin.PlayerPvpColors.Value;
            }

            internal void SetPlayerPvpColors(bool v)
            {
                Plugin.PlayerPvpColors.Value = v;
            }

            internal int GetNotices()
            {
                return (int)Plugin.Notices.Value;
            }

            internal void SetNotices(int i)
            {
                // NoticeMode cast with no range check, so the dropdown follows the enum's value
                // order.
                Plugin.Notices.Value = (Plugin.NoticeMode)i;
            }

            internal bool NoticeMaxUsable()
            {
                // The maximum count is enabled for every notice mode except Line.
                return Plugin.Notices.Value != Plugin.NoticeMode.Line;
            }

            internal string FormatNoticeMax(float v)
            {
                return Mathf.RoundToInt(v).ToString();
            }

            internal float GetNoticeMax()
            {
                return Plugin.NoticeMax.Value;
            }

            internal void SetNoticeMax(float v)
            {
                // Whole count, matching FormatNoticeMax's label.
                Plugin.NoticeMax.Value = Mathf.RoundToInt(v);
            }

            internal string FormatNoticeHold(float v)
            {
                // Shows at most one decimal, so 3.5 shows as 3.5 and 3 as 3. The number is
                // argument 0 of the Loc.NoticeSec format, and ToString uses the current culture,
                // so the decimal separator follows it.
                return string.Format(Loc.NoticeSec, v.ToString("0.#"));
            }

            internal float GetNoticeHold()
            {
                return Plugin.NoticeHold.Value;
            }

            internal void SetNoticeHold(float v)
            {
                // Snaps to half steps: 3.3 doubles to 6.6, rounds to 7 and halves to 3.5, so the
                // label's single decimal always shows the full stored value.
                Plugin.NoticeHold.Value = Mathf.Round(v * 2) / 2f;
            }

            internal bool GetNoticeSkills()
            {
                return Plugin.NoticeSkills.Value;
            }

            internal void SetNoticeSkills(bool v)
            {
                Plugin.NoticeSkills.Value = v;
            }

            internal bool GetNoticeStates()
            {
                return Plugin.NoticeStates.Value;
            }

            internal void SetNoticeStates(bool v)
            {
                Plugin.NoticeStates.Value = v;
            }

            internal bool GetNoticeUnlocks()
            {
                return Plugin.NoticeUnlocks.Value;
            }

            internal void SetNoticeUnlocks(bool v)
            {
                Plugin.NoticeUnlocks.Value = v;
            }

            internal bool GetCenterToFeed()
            {
                return Plugin.CenterToFeed.Value;
            }

            internal void SetCenterToFeed(bool v)
            {
                Plugin.CenterToFeed.Value = v;
            }

            internal bool GetChatStyle()
            {
                return Plugin.ChatStyle.Value;
            }

            internal void SetChatStyle(bool v)
            {
                Plugin.ChatStyle.Value = v;
            }

            internal bool ChatStyleOn()
            {
                // Returns the same flag as GetChatStyle. ChatLinesUsable and ChatCursorUsable read
                // ChatStyle directly rather than calling this.
                return Plugin.ChatStyle.Value;
            }

            internal string FormatChatLines(float v)
            {
                return Mathf.RoundToInt(v).ToString();
            }

            internal float GetChatLines()
            {
                return Plugin.ChatLines.Value;
            }

            internal void SetChatLines(float v)
            {
                // Whole line count; 6.5 stores 6 under round-half-to-even.
                Plugin.ChatLines.Value = Mathf.RoundToInt(v);
            }

            internal bool ChatLinesUsable()
            {
                return Plugin.ChatStyle.Value;
            }

            internal string ChatLinesWhy()
            {
                return Need(Loc.OptChatStyle);
            }

            internal bool GetChatCursor()
            {
                return Plugin.ChatCursor.Value;
            }

            internal void SetChatCursor(bool v)
            {
                Plugin.ChatCursor.Value = v;
            }

            internal bool ChatCursorUsable()
            {
                return Plugin.ChatStyle.Value;
            }

            internal string ChatCursorWhy()
            {
                return Need(Loc.OptChatStyle);
            }

            internal bool GetTabHideHud()
            {
                return Plugin.TabHideHud.Value;
            }

            internal void SetTabHideHud(bool v)
            {
                Plugin.TabHideHud.Value = v;
            }

            internal bool GetChestWithTab()
            {
                return Plugin.ChestWithTab.Value;
            }

            internal void SetChestWithTab(bool v)
            {
                Plugin.ChestWithTab.Value = v;
            }

            internal int GetMapZoom()
            {
                return (int)Plugin.MapZoom.Value;
            }

            internal void SetMapZoom(int i)
            {
                // ZoomMode cast with no range check, so its value order is the dropdown order.
                Plugin.MapZoom.Value = (Plugin.ZoomMode)i;
            }

            internal string FormatMapZoomIn(float v)
            {
                // Always shows one decimal, so 2.5 becomes ×2.5 and 3 becomes ×3.0, with the
                // separator taken from the current culture.
                return "×" + v.ToString("0.0");
            }

            internal float GetMapZoomIn()
            {
                return Plugin.MapZoomIn.Value;
            }

            internal void SetMapZoomIn(float v)
            {
                // Half steps, the same rule as SetNoticeHold: 2.7 doubles to 5.4, rounds to 5 and
                // stores 2.5.
                Plugin.MapZoomIn.Value = Mathf.Round(v * 2) / 2f;
            }

            internal string FormatPingTime(float v)
            {
                // Whole seconds with Loc.UnitS appended.
                return Mathf.RoundToInt(v) + " " + Loc.UnitS;
            }

            internal float GetPingTime()
            {
                return Plugin.PingTime.Value;
            }

            internal void SetPingTime(float v)
            {
                Plugin.PingTime.Value = Mathf.Round(v);
            }

            internal int GetMapPinStyle()
            {
                return (int)Plugin.MapPinStyle.Value;
            }

            internal void SetMapPinStyle(int i)
            {
                // PinLook cast with no range check.
                Plugin.MapPinStyle.Value = (Plugin.PinLook)i;
            }

            internal string FormatMapPinScale(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetMapPinScale()
            {
                return Plugin.MapPinScale.Value;
            }

            internal void SetMapPinScale(float v)
            {
                // Steps of 0.05, so the percent label moves in fives.
                Plugin.MapPinScale.Value = Mathf.Round(v * 20f) / 20f;
            }

            internal string FormatMapNameScale(float v)
            {
                return Mathf.RoundToInt(v * 100f) + "%";
            }

            internal float GetMapNameScale()
            {
                return Plugin.MapNameScale.Value;
            }

            internal void SetMapNameScale(float v)
            {
                // Same 0.05 snap as SetMapPinScale.
                Plugin.MapNameScale.Value = Mathf.Round(v * 20f) / 20f;
            }

            internal bool GetMapClusters()
            {
                return Plugin.MapClusters.Value;
            }

            internal void SetMapClusters(bool v)
            {
                Plugin.MapClusters.Value = v;
            }

            internal bool GetMapNameOverlap()
            {
                return Plugin.MapNameOverlap.Value;
            }

            internal void SetMapNameOverlap(bool v)
            {
                Plugin.MapNameOverlap.Value = v;
            }

            internal bool GetMapShips()
            {
                return Plugin.MapShips.Value;
            }

            internal void SetMapShips(bool v)
            {
                Plugin.MapShips.Value = v;
            }

            internal bool MapShipsUsable()
            {
                // Ships, carts and portals all depend on Policy.CanLiveMarks and have no Why
                // method here.
                return Policy.CanLiveMarks;
            }

            internal bool GetMapCarts()
            {
                return Plugin.MapCarts.Value;
            }

            internal void SetMapCarts(bool v)
            {
                Plugin.MapCarts.Value = v;
            }

            internal bool MapCartsUsable()
            {
                return Policy.CanLiveMarks;
            }

            internal bool GetMapPortals()
            {
                return Plugin.MapPortals.Value;
            }

            internal void SetMapPortals(bool v)
            {
                Plugin.MapPortals.Value = v;
            }

            internal bool MapPortalsUsable()
            {
                return Policy.CanLiveMarks;
            }

            internal bool GetMapPortalLinks()
            {
                return Plugin.MapPortalLinks.Value;
            }

            internal void SetMapPortalLinks(bool v)
            {
                Plugin.MapPortalLinks.Value = v;
            }

            internal bool MapPortalLinksUsable()
            {
                // Portal links depend only on MapPortals being on, not on CanLiveMarks.
                return Plugin.MapPortals.Value;
            }

            internal string MapPortalLinksWhy()
            {
                return Need(Loc.OptMapPortals);
            }

            internal string FormatMapPortalLinkTime(float v)
            {
                return Mathf.RoundToInt(v) + " " + Loc.UnitS;
            }

            internal float GetMapPortalLinkTime()
            {
                return Plugin.MapPortalLinkTime.Value;
            }

            internal void SetMapPortalLinkTime(float v)
            {
                Plugin.MapPortalLinkTime.Value = Mathf.Round(v);
            }

            internal bool MapPortalLinkTimeUsable()
            {
                // Needs both portals and links. For example, with portals on and links off it is
                // disabled, and MapPortalLinkTimeWhy then names the links option.
                return Plugin.MapPortals.Value && Plugin.MapPortalLinks.Value;
            }

            internal string MapPortalLinkTimeWhy()
            {
                // Portals are checked first, so with both off the reason names portals.
                return !Plugin.MapPortals.Value ? Need(Loc.OptMapPortals) : Need(Loc.OptMapPortalLinks);
            }

            internal bool GetOreDetect()
            {
                return Plugin.OreDetect.Value;
            }

            internal void SetOreDetect(bool v)
            {
                Plugin.OreDetect.Value = v;
            }

            internal bool OreDetectUsable()
            {
                return Policy.CanOreDetect;
            }

            internal bool OreRadiusUsable()
            {
                // Needs both the player's OreDetect flag and Policy.CanOreDetect, while
                // OreDetectUsable tests only the policy.
                return Plugin.OreDetect.Value && Policy.CanOreDetect;
            }

            internal string FormatOreRadius(float v)
            {
                return Mathf.RoundToInt(v) + " " + Loc.UnitM;
            }

            internal float GetOreRadius()
            {
                return Plugin.OreRadius.Value;
            }

            internal void SetOreRadius(float v)
            {
                Plugin.OreRadius.Value = Mathf.Round(v);
            }

            internal float OreRadiusMax()
            {
                // The radius slider's upper limit comes from Policy.MaxOreRange rather than a
                // fixed constant.
                return Policy.MaxOreRange;
            }

            internal string OreRadiusWhy()
            {
                // Policy first: when CanOreDetect is false the reason is WhyPolicy, whatever
                // OreDetect holds. Otherwise, the only remaining cause is OreDetect being off.
                return !Policy.CanOreDetect ? SettingsView.WhyPolicy() : Need(Loc.OptOreDetect);
            }

            internal bool GetOrePin()
            {
                return Plugin.OrePin.Value;
            }

            internal void SetOrePin(bool v)
            {
                Plugin.OrePin.Value = v;
            }

            internal bool GetOrePing()
            {
                return Plugin.OrePing.Value;
            }

            internal void SetOrePing(bool v)
            {
                Plugin.OrePing.Value = v;
            }

            internal bool GetOreUpdate()
            {
                return Plugin.OreUpdate.Value;
            }

            internal void SetOreUpdate(bool v)
            {
                Plugin.OreUpdate.Value = v;
            }

            internal string FormatOreThreshold(float v)
            {
                // The threshold is already a percentage, so there is no scaling by 100 as in
                // FormatScale; 40 shows as 40%.
                return Mathf.RoundToInt(v) + "%";
            }

            internal float GetOreThreshold()
            {
                return Plugin.OreThreshold.Value;
            }

            internal void SetOreThreshold(float v)
            {
                // Whole percentage; 12.5 stores 12 under round-half-to-even.
                Plugin.OreThreshold.Value = Mathf.RoundToInt(v);
            }

            internal bool OreThresholdUsable()
            {
                // Reads only the two Plugin flags, OreDetect and OreUpdate.
                return Plugin.OreDetect.Value && Plugin.OreUpdate.Value;
            }

            internal string OreThresholdWhy()
            {
                // OreDetect is checked first, matching OreThresholdUsable's order.
                return !Plugin.OreDetect.Value ? Need(Loc.OptOreDetect) : Need(Loc.OptOreUpdate);
            }

            internal bool GetMapCoords()
            {
                return Plugin.MapCoords.Value;
            }

            internal void SetMapCoords(bool v)
            {
                Plugin.MapCoords.Value = v;
            }

            internal bool MapCoordsUsable()
            {
                // The three coordinate options all depend on Policy.CanCoordinates and have no Why
                // method here.
                return Policy.CanCoordinates;
            }

            internal bool GetMapPlayerCoords()
            {
                return Plugin.MapPlayerCoords.Value;
            }

            internal void SetMapPlayerCoords(bool v)
            {
                Plugin.MapPlayerCoords.Value = v;
            }

            internal bool MapPlayerCoordsUsable()
            {
                return Policy.CanCoordinates;
            }

            internal bool GetMinimapCoords()
            {
                return Plugin.MinimapCoords.Value;
            }

            internal void SetMinimapCoords(bool v)
            {
                Plugin.MinimapCoords.Value = v;
            }

            internal bool MinimapCoordsUsable()
            {
                return Policy.CanCoordinates;
            }
        }
    }
}
