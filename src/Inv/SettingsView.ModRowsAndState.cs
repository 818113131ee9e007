/*
 * Builds the settings rows for individual companion mods, and declares the small holder classes
 * the settings view keeps its state in. Each per-mod method takes the running vertical cursor y by
 * reference and passes it on to row builders such as OwnerRow, ModRow, SegRow and SliderRow. Those
 * builders receive a getter and a setter over a config entry, so each row reads and writes its
 * setting directly. Some rows are added only when a runtime check on the mod passes when the rows
 * are built, and some take a gate delegate naming another toggle they depend on. Row, TabRow,
 * SubRow, SideEntry, Item and Cached carry the per-row widgets, the animation values and a cached
 * layout.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        private void PlantEasilyRow(ref float y)
        {
            OwnerRow(Loc.OptOverridePlantEasily, ref y,
                () => Plugin.OverridePlantEasily.Value, v => Plugin.OverridePlantEasily.Value = v,
                "PlantEasily", Loc.OptOverridePlantEasily, Loc.OptOverridePlantEasilyOn, Loc.OptOverridePlantEasilyOff);
        }

        private void PovRows(ref float y)
        {
            // The three override rows pass the same mod name string and differ only in their
            // config entry and their label, on and off texts.
            OwnerRow(Loc.OptOverridePovChests, ref y,
                () => Plugin.OverridePovChests.Value, v => Plugin.OverridePovChests.Value = v,
                "Path of Valheiman", Loc.OptOverridePovChests, Loc.OptOverridePovChestsOn, Loc.OptOverridePovChestsOff);
            OwnerRow(Loc.OptOverridePovRarity, ref y,
                () => Plugin.OverridePovRarity.Value, v => Plugin.OverridePovRarity.Value = v,
                "Path of Valheiman", Loc.OptOverridePovRarity, Loc.OptOverridePovRarityOn, Loc.OptOverridePovRarityOff);
            OwnerRow(Loc.OptOverridePovBars, ref y,
                () => Plugin.OverridePovBars.Value, v => Plugin.OverridePovBars.Value = v,
                "Path of Valheiman", Loc.OptOverridePovBars, Loc.OptOverridePovBarsOn, Loc.OptOverridePovBarsOff);

            ModRow(Loc.OptPovTasks, ref y, () => Plugin.PovTasks.Value, v => Plugin.PovTasks.Value = v,
                Loc.OptPovTasks, Loc.OptPovTasksOn, Loc.OptPovTasksOff);

            // The segment index is cast straight to and from Plugin.TasksPlace, so the label order
            // must match that enum's numeric values, here Left as 0 and Right as 1. The trailing
            // delegate ties this row to the PovTasks toggle above.
            SegRow(Loc.OptPovTasksSide, ref y, new[] { Loc.PovTasksLeft, Loc.PovTasksRight },
                () => (int)Plugin.PovTasksSide.Value, i => Plugin.PovTasksSide.Value = (Plugin.TasksPlace)i,
                () => Plugin.PovTasks.Value);
            // Why gets a deferred Need call naming the same PovTasks toggle that the row above is
            // gated on.
            Why(() => Need(Loc.OptPovTasks));

            ModRow(Loc.OptPovProgression, ref y, () => Plugin.PovProgression.Value,
                v => Plugin.PovProgression.Value = v,
                Loc.OptPovProgression, Loc.OptPovProgressionOn, Loc.OptPovProgressionOff);
            // Sub receives the progression toggle as a deferred check, and the sort row below is
            // gated on that same value.
            Sub(() => Plugin.PovProgression.Value);

            ModRow(Loc.OptPovSortTalent, ref y, () => Plugin.PovSortTalent.Value,
                v => Plugin.PovSortTalent.Value = v,
                Loc.OptPovSortTalent, Loc.OptPovSortTalentOn, Loc.OptPovSortTalentOff, () => Plugin.PovProgression.Value);
            Why(() => Need(Loc.OptPovProgression));

            // Owning slots is offered only while PovGear.CanOwnSlots is true at build time;
            // otherwise no row is added and y is left as it was.
            if (LanlaNia.Mods.PovGear.CanOwnSlots)
                ModRow(Loc.OptPovOwnSlots, ref y, () => Plugin.PovOwnSlots.Value, v => Plugin.PovOwnSlots.Value = v,
                    Loc.OptPovOwnSlots, Loc.OptPovOwnSlotsOn, Loc.OptPovOwnSlotsOff);
        }

        private void SeasonRow(ref float y)
        {
            // As with the tasks side, the index is cast directly to Plugin.SeasonSpot, so the card
            // label must sit at the enum value 0 and the effects label at 1.
            SegRow(Loc.OptSeasonPlace, ref y, new[] { Loc.SeasonPlaceCard, Loc.SeasonPlaceEffects },
                () => (int)Plugin.SeasonPlace.Value,
                i => Plugin.SeasonPlace.Value = (Plugin.SeasonSpot)i);
        }

        private void BetterArcheryRows(ref float y)
        {
            // This slot row writes the same SlotQuiver entry as the one in BowsBeforeHoesRows, so
            // toggling it in either section changes one shared setting.
            ModRow(Loc.OptSlotQuiver, ref y, () => Plugin.SlotQuiver.Value, v => Plugin.SlotQuiver.Value = v,
                Loc.OptSlotQuiver, Loc.OptSlotOn, Loc.OptSlotOff);
            ModRow(Loc.OptHudQuiver, ref y, () => Plugin.HudQuiver.Value, v => Plugin.HudQuiver.Value = v,
                Loc.OptHudQuiver, Loc.OptHudQuiverOn, Loc.OptHudQuiverOff);
        }

        private void BowsBeforeHoesRows(ref float y)
        {
            // Same slot row as in BetterArcheryRows, but the HUD row here is bound to the separate BBH quiver
            // setting.
            ModRow(Loc.OptSlotQuiver, ref y, () => Plugin.SlotQuiver.Value, v => Plugin.SlotQuiver.Value = v,
                Loc.OptSlotQuiver, Loc.OptSlotOn, Loc.OptSlotOff);
            ModRow(Loc.OptHudQuiver, ref y, () => Plugin.HudBbhQuiver.Value, v => Plugin.HudBbhQuiver.Value = v,
                Loc.OptHudQuiver, Loc.OptHudQuiverOn, Loc.OptHudQuiverOff);
        }

        private void GrindstoneRow(ref float y)
        {
            OwnerRow(Loc.OptGrindSkills, ref y,
                () => Plugin.GrindstoneSkillsWindow.Value, v => Plugin.GrindstoneSkillsWindow.Value = v,
                "GrindstoneSkills", Loc.OptGrindSkills, Loc.OptGrindSkillsOn, Loc.OptGrindSkillsOff);
        }

        private void EpicLootRows(ref float y)
        {
            OwnerRow(Loc.OptOverrideEpicTable, ref y,
                () => Plugin.OverrideEpicTable.Value, v => Plugin.OverrideEpicTable.Value = v,
                "Epic Loot", Loc.OptOverrideEpicTable, Loc.OptOverrideEpicTableOn, Loc.OptOverrideEpicTableOff);
            OwnerRow(Loc.OptOverrideEpicMerchant, ref y,
                () => Plugin.OverrideEpicMerchant.Value, v => Plugin.OverrideEpicMerchant.Value = v,
                "Epic Loot", Loc.OptOverrideEpicMerchant, Loc.OptOverrideEpicMerchantOn, Loc.OptOverrideEpicMerchantOff);
            // The rings slot row is added only when Rings.On is true at build time.
            if (LanlaNia.Mods.Rings.On)
                ModRow(Loc.OptSlotRings, ref y, () => Plugin.SlotRings.Value, v => Plugin.SlotRings.Value = v,
                    Loc.OptSlotRings, Loc.OptSlotOn, Loc.OptSlotOff);
        }

        private void JewelcraftingRows(ref float y)
        {
            // Both jewelcrafting rows reuse the shared slot on and off texts rather than texts of
            // their own.
            ModRow(Loc.OptSlotNeck, ref y, () => Plugin.SlotNeck.Value, v => Plugin.SlotNeck.Value = v,
                Loc.OptSlotNeck, Loc.OptSlotOn, Loc.OptSlotOff);
            ModRow(Loc.OptSlotFinger, ref y, () => Plugin.SlotFinger.Value, v => Plugin.SlotFinger.Value = v,
                Loc.OptSlotFinger, Loc.OptSlotOn, Loc.OptSlotOff);
        }

        private void SkillsReworkedRows(ref float y)
        {
            ModRow(Loc.OptSrWindow, ref y, () => Plugin.SrWindow.Value, v => Plugin.SrWindow.Value = v,
                Loc.OptSrWindow, Loc.OptSrWindowOn, Loc.OptSrWindowOff);
            ModRow(Loc.OptSrXpBar, ref y, () => Plugin.SrXpBar.Value, v => Plugin.SrXpBar.Value = v,
                Loc.OptSrXpBar, Loc.OptSrXpBarOn, Loc.OptSrXpBarOff);
        }

        private void StarLevelRow(ref float y)
        {
            // The bool setting is mapped onto two segments: false shows index 0, the mod's own
            // stars, and true shows index 1. Picking index 1 stores true, and picking any other
            // index stores false.
            SegRow(Loc.OptSlsStars, ref y, new[] { Loc.OptSlsStarsMod, Loc.OptSlsStarsTheirs },
                () => Plugin.SlsStars.Value ? 1 : 0, v => Plugin.SlsStars.Value = v == 1);
        }

        private void MagicSupremacyRow(ref float y)
        {
            OwnerRow(Loc.OptOverrideMagicInspiration, ref y,
                () => Plugin.OverrideMagicInspiration.Value, v => Plugin.OverrideMagicInspiration.Value = v,
                "Magic Supremacy", Loc.OptOverrideMagicInspiration, Loc.OptOverrideMagicInspirationOn, Loc.OptOverrideMagicInspirationOff);
        }

        private void RecycleNReclaimRow(ref float y)
        {
            // The config entry is read once, and both slider lambdas close over this local.
            var rate = LanlaNia.Mods.Rnr.Rate;
            // The label shows the share as a whole percent, so a stored value of 0.55 displays as
            // "55%".
            SliderRow(Loc.OptRecycleShare, ref y, 0f, 1f, v => Mathf.RoundToInt(v * 100f) + "%",
                () => rate.Value,
                v =>
                {
                    // The value snaps to steps of 0.05. For example, 0.537 times 20 is 10.74,
                    // which rounds to 11, and 11 divided by 20 gives 0.55.
                    var s = Mathf.Round(v * 20f) / 20f;
                    // Dragging within one step yields the same snapped value, so this return skips
                    // rewriting the entry and calling Refresh on every small slider move.
                    if (s == rate.Value) return;
                    rate.Value = s;
                    // Refresh runs only after a real change, and only after the new value is
                    // written.
                    LanlaNia.Mods.Recycle.Refresh();
                });
        }

        private void ValheimRecycleRows(ref float y)
        {
            // Either entry may be null, and each row is added only when its entry exists, so this
            // section can add no rows at all.
            var share = LanlaNia.Mods.Recycle.Share;
            var worn = LanlaNia.Mods.Recycle.Equipped;
            if (share != null)
                SliderRow(Loc.OptRecycleShare, ref y, 0f, 1f, v => Mathf.RoundToInt(v * 100f) + "%",
                    () => share.Value,
                    v =>
                    {
                        // This uses the same 0.05 snapping and skip-if-unchanged rule as
                        // RecycleNReclaimRow.
                        var s = Mathf.Round(v * 20f) / 20f;
                        if (s == share.Value) return;
                        share.Value = s;
                        LanlaNia.Mods.Recycle.Refresh();
                    });
            if (worn != null)
                ModRow(Loc.OptRecycleWorn, ref y, () => worn.Value, v =>
                {
                    // Unlike the slider, the toggle has no unchanged check: it writes the value
                    // and then calls Refresh on every change it reports.
                    worn.Value = v;
                    LanlaNia.Mods.Recycle.Refresh();
                }, Loc.OptRecycleWorn, Loc.OptRecycleWornOn, Loc.OptRecycleWornOff);
        }

        private void VesRows(ref float y)
        {
            OwnerRow(Loc.OptOverrideVesCells, ref y,
                () => Plugin.OverrideVesCells.Value, v => Plugin.OverrideVesCells.Value = v,
                "Valheim Enchantment System", Loc.OptOverrideVesCells, Loc.OptOverrideVesCellsOn, Loc.OptOverrideVesCellsOff);

            // The cells override row is always added, but the window, guide, notice and flash rows
            // appear only once VesBridge.Ready is true.
            if (!LanlaNia.Mods.VesBridge.Ready) return;

            OwnerRow(Loc.OptOverrideVesWindow, ref y,
                () => Plugin.OverrideVesWindow.Value, v => Plugin.OverrideVesWindow.Value = v,
                "Valheim Enchantment System", Loc.OptOverrideVesWindow, Loc.OptOverrideVesWindowOn, Loc.OptOverrideVesWindowOff);
            OwnerRow(Loc.OptOverrideVesGuide, ref y,
                () => Plugin.OverrideVesGuide.Value, v => Plugin.OverrideVesGuide.Value = v,
                "Valheim Enchantment System", Loc.OptOverrideVesGuide, Loc.OptOverrideVesGuideOn, Loc.OptOverrideVesGuideOff);
            OwnerRow(Loc.OptOverrideVesNotices, ref y,
                () => Plugin.OverrideVesNotices.Value, v => Plugin.OverrideVesNotices.Value = v,
                "Valheim Enchantment System", Loc.OptOverrideVesNotices, Loc.OptOverrideVesNoticesOn, Loc.OptOverrideVesNoticesOff);

            // The flash row is gated on the notices override added just above, and the Why call
            // that follows names that same toggle.
            ModRow(Loc.OptVesFlash, ref y, () => Plugin.VesFlash.Value, v => Plugin.VesFlash.Value = v,
                Loc.OptVesFlash, Loc.OptVesFlashOn, Loc.OptVesFlashOff,
                () => Plugin.OverrideVesNotices.Value);
            Why(() => Need(Loc.OptOverrideVesNotices));
        }

        private void OpenHudEditor()
        {
            // The settings view closes only when HudEditor.Show returns true; otherwise it stays
            // open.
            if (HudEditor.Show()) Close();
        }

        /// <summary>
        /// Holds the widgets and delegates for one settings row. The fields cover switch, slider,
        /// key-binding, owner and clash-tip controls, and the Get delegates let the row re-read its
        /// config value instead of storing a copy of it.
        /// </summary>
        private sealed class Row
        {
            public string NewKey;
            public RectTransform NewChip;
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Value;
            public SwitchBox Switch;
            public SliderBar Slider;
            public GoldButton Key;
            public GoldButton Clear;
            public Func<int> GetIdx;
            public OwnerSwitch Owner;
            public ConfigEntry<KeyboardShortcut> Entry;
            public string LastKey;
            public string RawNorm;
            public string LastHl;
            public bool Hold;
            public RectTransform Clash;
            public string ClashText;
            /// <summary>
            /// Each row creates its own Tip instance, and the field is readonly, so the tip object
            /// is never replaced.
            /// </summary>
            public readonly Tip ClashTip = new Tip();
            public Func<bool> GetOn;
            public Func<float> GetVal;
            public Func<float, string> Fmt;
            public float Min, Max;
            /// <summary>
            /// LastEnabled starts as true, unlike the other bool fields, which start as false.
            /// </summary>
            public bool LastEnabled = true;
            /// <summary>
            /// LastVal and Pending start as NaN. NaN compares unequal to every float, including
            /// itself, so an equality test against either field fails until a real number is stored
            /// there.
            /// </summary>
            public float LastVal = float.NaN;
            public float Pending = float.NaN;
            public Func<bool> Enabled;
            public Func<float> MaxFn;
            public Func<string> Why;
            public TextMeshProUGUI Desc;
            public string DescText;
            public Func<string> DefWhy;
            public Func<bool> Gate;
            public string GateLabel;
            public bool Bound;
            public TextMeshProUGUI Hint;
            public string HintText;

            public Action<float> Apply;
            public string Raw;
            public bool Off;
            public bool Lit;
        }

        private sealed class LinkRow
        {
            public RectTransform Root;
            public Image Bg;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI Sub;
            public bool Hover;
        }

        /// <summary>
        /// On, Hov and Dim pair with TOn, THov and TDim as current and target values, the same now
        /// and goal split that SubRow marks in its comments.
        /// </summary>
        private sealed class TabRow
        {
            public RectTransform Root;
            public RectTransform Mark;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Count;
            public Image Icon;
            public Image Band;
            public Image NewDot;
            public bool Hover;
            public float On, Hov, Dim;
            public float TOn, THov, TDim;
        }

        private sealed class SubRow
        {
            public RectTransform Root;
            public RectTransform Mark;
            public TextMeshProUGUI Label;
            public Image Band;
            public CanvasGroup Group;
            public SideEntry Parent;
            public bool Init;
            public float On, Hov, Alpha;                        // eased now
            /// <summary>
            /// TAlpha starts at 1, so a new sub row's alpha goal is full opacity, while its current
            /// Alpha starts at 0.
            /// </summary>
            public float TOn, THov, TAlpha = 1f;                // eased goals
            public float Cur, Tgt;
        }

        private sealed class SideEntry
        {
            public RectTransform Root;
            /// <summary>
            /// Tab starts at -1, which is outside the index range of any list, and differs from
            /// Item.Tab, which starts at 0.
            /// </summary>
            public int Tab = -1;
            public float H, Lead;
            public float Cur, Tgt;
            public bool Init;
        }

        /// <summary>
        /// One laid-out entry in the settings list. Parts collects its transforms, with room for
        /// four reserved up front, and Sec, Tab, Rows and First place it among sections, tabs and
        /// rows.
        /// </summary>
        private sealed class Item
        {
            public Kind Kind;
            public readonly List<RectTransform> Parts = new List<RectTransform>(4);
            /// <summary>
            /// Sec starts at -1, which is outside any list index, and every item starts out
            /// visible.
            /// </summary>
            public int Sec = -1;
            public int Tab;
            public int Rows;
            public int First;                   // index into rows
            public string Text;
            public string Hay;                  // title + text, folded, for filter
            public string Title;
            public Row Row;
            public float Top;
            public float CurTop;
            public float Lead;
            public float Height;
            public bool Visible = true;
        }

        /// <summary>
        /// Bundles a built layout so it can be kept and reused: the Y value, the row, heading and
        /// item lists, the language chip bar and its info texts, and the int Sig.
        /// </summary>
        private sealed class Cached
        {
            public float Y;
            public List<Row> Rows;
            public List<RectTransform> Heads;
            public List<Item> Items;
            public ChipBar LangBar;
            public TextMeshProUGUI LangInfo;
            public TextMeshProUGUI PolicyInfo;
            public int Sig;
        }
    }
}
