/*
 * Exposes a HUD element that draws through its own rig as an edit target, and supplies static
 * builders that append editor options to a list. The rig is fetched through the stored getter on
 * every use, so presence, frame and center always follow the current rig object. The option
 * builders wire each control to config entries through closures, so every control reads and writes
 * the live value rather than a copy. Many options take a last predicate that enables them only
 * while a related setting holds, such as bar-only controls being grayed while the ring style is
 * chosen.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using LanlaNia.Core;
using static LanlaNia.Core.Prefs;

namespace LanlaNia.Hud {

    /// <summary>
    /// Edit handle of an element that has its own rig. The rig is
    /// looked up through a getter each time it is needed.
    /// </summary>
    public sealed class RigTarget : EditTarget {

        /// <summary>
        /// Indexed by fill direction in the label order used by BarOptions: right, left, up, down.
        /// Horizontal bars map them to 0, 180, -90 and 90 degrees.
        /// </summary>
        private static readonly float[] HorizAngles = { 0f, 180f, -90f, 90f };
        /// <summary>
        /// Same four directions for vertical bars, so right is 90 and up is 0. BarOptions picks
        /// this table when the health flag is set.
        /// </summary>
        private static readonly float[] VertAngles = { 90f, -90f, 0f, 180f };

        /// <summary>
        /// Called anew every time it is needed and may return null. Present checks for null; Frame
        /// and Center dereference the result directly, so they expect Present to be true.
        /// </summary>
        private readonly Func<ElemRig> _rig;
        /// <summary>
        /// Evaluated on each read of IdleLabel, so the label can change between reads.
        /// </summary>
        private readonly Func<string> _idle;
        /// <summary>
        /// Optional; when null, Specific adds no element-specific options.
        /// </summary>
        private readonly Action<List<EditOption>> _extra;
        /// <summary>
        /// Optional second element whose On setting must also be true for this target to count as
        /// present.
        /// </summary>
        private readonly Elem _needs;

        public RigTarget(Elem e, Func<ElemRig> rig, Func<string> idle,
                Action<List<EditOption>> extra = null, Elem needs = null)
                : base(e) { _needs = needs; _rig = rig; _idle = idle; _extra = extra; }

        /// <summary>Bar or ring choice of an element. sg 0.</summary>
        public static EditOption Style(Elem e) => Sg(EditOption.TabLook, () => Loc.HudEditStyle,
            () => new[] { Loc.HudStyleBar, Loc.HudStyleRing },
            () => (int)e.Style.Value, i => e.Style.Value = (Look)i);

        /// <summary>Icon and layout options of the status readout.
        /// Sec 0 text, sec 1 info.</summary>
        public static void StatusOptions(List<EditOption> l) {
            // Options from here to the timers choice land in two tabs, each opened by its own
            // section header.
            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecText));
            l.Add(Tgs(EditOption.TabLook, new[] { Tg(() => Loc.OptStatusIcons,
                () => Plugin.StatusIcons.Value,
                v => Plugin.StatusIcons.Value = v) }));
            // Slider from 20 to 72 in steps of 1. The stored value is rounded, so 33.6 is saved as
            // 34 and shown as "34 px". The last delegate keeps it enabled only while status icons
            // are on.
            l.Add(Sl(EditOption.TabLook, () => Loc.OptStatusIconSize, 20f, 72f, 1f,
                () => Plugin.StatusIconSize.Value,
                v => Plugin.StatusIconSize.Value = Mathf.RoundToInt(v),
                v => Mathf.RoundToInt(v) + " px",
                () => Plugin.StatusIcons.Value));
            // Index 0 is column and 1 is row; the choice is stored as a bool, so only index 1 sets
            // StatusIconsWide.
            l.Add(Sg(EditOption.TabLook, () => Loc.OptStatusIconDir, () => new[] {
                    Loc.DirColumn, Loc.DirRow },
                () => Plugin.StatusIconsWide.Value ? 1 : 0,
                i => Plugin.StatusIconsWide.Value = i == 1,
                () => Plugin.StatusIcons.Value));

            l.Add(Sec(EditOption.TabContent, () => Loc.HudSecInfo));
            l.Add(Tgs(EditOption.TabContent, new[] {
                Tg(() => Loc.OptStatusSplit, () => Plugin.StatusSplit.Value,
                    v => Plugin.StatusSplit.Value = v),
                Tg(() => Loc.OptStatusRight, () => Plugin.StatusRight.Value,
                    v => Plugin.StatusRight.Value = v)
            }));
            // The index is cast straight to TimerOrder, so the label order has to follow that
            // enum's numeric order.
            l.Add(Sg(EditOption.TabContent, () => Loc.OptStatusTimers,
                () => new[] { Loc.TimersMixed, Loc.TimersTop, Loc.TimersBottom },
                () => (int)Plugin.StatusTimers.Value,
                i => Plugin.StatusTimers.Value = (Plugin.TimerOrder)i));
        }

        /// <summary>
        /// The label string is captured once, so this toggle's text does not follow later language
        /// changes.
        /// </summary>
        public static EditOption Option(string label, Func<bool> get, Action<bool> set)
            => Tgs(EditOption.TabContent, new[] { Tg(() => label, get, set) });

        /// <summary>A picture variant of the element. The index is
        /// the value, so old config keeps the value it had.</summary>
        public static EditOption Variant(Elem e, params Func<string>[] names)
            => Sg(EditOption.TabLook, () => Loc.HudEditStyle,
                () => Array.ConvertAll(names, n => n()),
                () => e.Variant.Value, i => e.Variant.Value = i);

        /// <summary>Picture variants of the bars: 0 rounded,
        /// 1 circle, 2 sharp. sg 0.</summary>
        public static EditOption Shapes(Elem e) => Variant(e,
            () => Loc.HudShapeRounded, () => Loc.HudShapeCircle, () => Loc.HudShapeSharp);

        /// <summary>Variant 0 of the circle-only elements is the
        /// plain circle. Sg 0.</summary>
        public static EditOption CircShapes(Elem e) => Variant(e,
            () => Loc.HudShapeCircle, () => Loc.HudShapeRounded, () => Loc.HudShapeSharp);

        /// <summary>Demo toggle of the element in the editor.
        /// Tgs 1.</summary>
        public static EditOption DemoOption(Elem e) => Tgs(EditOption.TabContent, new[] { new EditToggle {
            // The demo state is read from and written to HudEditor rather than to a config entry.
            Label = () => Loc.HudEdDemo,
            Get = () => HudEditor.Demo(e),
            Set = v => HudEditor.SetDemo(e, v) } });

        /// <summary>Per-element hide-when-empty toggle, grayed while
        /// the global one is on. Tgs 1.</summary>
        public static EditOption HideEmpty(Elem e) => Tgs(EditOption.TabContent, new[] { new EditToggle {
            // Reads e.HideEmpty but writes e.HideEmptyK. The toggle is grayed while the global
            // HudHideEmpty setting is on.
            Label = () => Loc.OptHideEmpty,
            Get = () => e.HideEmpty,
            Set = v => e.HideEmptyK.Value = v,
            Enabled = () => !Plugin.HudHideEmpty.Value } });

        /// <summary>Options shared by the bar elements: readout,
        /// warning, shape, fill direction and size. sg 0 picture,
        /// sg 1 text.</summary>
        public static void BarOptions(List<EditOption> l, Elem e, bool health,
                Func<bool> capacity = null) {
            // True for every style except Ring; it gates the options that only make sense on a
            // straight bar.
            var bar = new Func<bool>(() => e.Style.Value != Look.Ring);

            l.Add(Sec(EditOption.TabContent, () => Loc.HudSecReadout));
            // The readout is stored as its raw index: 0 badge, 1 value, 2 percent, 3 none.
            l.Add(Sg(EditOption.TabContent, null, () => new[] { Loc.HudReadBadge, Loc.HudReadValue,
                    Loc.HudReadPercent, Loc.HudReadNone },
                () => e.Readout.Value, i => e.Readout.Value = i));
            // The position matters only for value or percent readouts (1 or 2) on a bar, so both
            // conditions must hold.
            l.Add(Sg(EditOption.TabContent, () => Loc.HudSecReadPos, () => new[] { Loc.HudReadStart,
                    Loc.HudReadMiddle, Loc.HudReadEnd },
                () => (int)e.ReadAt.Value, i => e.ReadAt.Value = (Pin)i,
                () => bar() && (e.Readout.Value == 1 || e.Readout.Value == 2)));
            // Show-max is enabled only for readout 1, the value readout.
            l.Add(Tgs(EditOption.TabContent, new[] { Tg(() => Loc.HudShowMax, () => e.ShowMax.Value,
                v => e.ShowMax.Value = v, () => e.Readout.Value == 1) }));
            l.Add(Tgs(EditOption.TabContent, new[] { Tg(() => Loc.HudTicks, () => e.Ticks.Value,
                v => e.Ticks.Value = v, bar) }));
            // The warning section is skipped for health bars and for the Adrenaline element,
            // compared by reference.
            if (!health && e != Prefs.Adrenaline) {
                l.Add(Sec(EditOption.TabContent, () => Loc.HudSecLack));
                // Stored as an index: 0 shake, 1 flash, 2 none.
                l.Add(Sg(EditOption.TabContent, null, () => new[] { Loc.HudLackShake,
                        Loc.HudLackFlash, Loc.HudLackNone },
                    () => e.Lack.Value, i => e.Lack.Value = i));
            }

            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecBarShape));
            // Display clamps Variant to 0..3, so a stored 5 shows as the fourth choice until the
            // user picks again.
            l.Add(Sg(EditOption.TabLook, null, () => new[] { Loc.HudBarSoft, Loc.HudBarPill,
                    Loc.HudBarSharp, Loc.HudBarMedium },
                () => Mathf.Clamp(e.Variant.Value, 0, 3),
                i => e.Variant.Value = i, bar));

            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecFill));
            // Reads by matching the current rotation through FillDir and writes through FillAngle,
            // so picking "Up" on a health bar stores angle 0.
            l.Add(Sg(EditOption.TabLook, null, () => new[] { Loc.HudDirRight, Loc.HudDirLeft,
                    Loc.HudDirUp, Loc.HudDirDown },
                () => FillDir(e, health), i => e.Angle.Value = FillAngle(i, health), bar));

            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecLength));
            // Health bars allow up to 460, others up to 700, in steps of 10. Zero or less is shown
            // as the automatic size.
            l.Add(Sl(EditOption.TabLook, () => health ? Loc.HudFixedHeight : Loc.HudFixedLength,
                0f, health ? 460f : 700f, 10f,
                () => e.Fixed.Value, v => e.Fixed.Value = v,
                v => v <= 0f ? Loc.HudAuto : Mathf.RoundToInt(v) + " px", bar));
            // The minimum, maximum and "at" sliders are added only when a capacity delegate is
            // supplied.
            if (capacity != null) {
                // These sliders are enabled only on a bar with capacity on and no fixed length
                // (Fixed at 0 or below).
                Func<bool> sized = () => bar() && capacity() && e.Fixed.Value <= 0f;
                var px = new Func<float, string>(v => v <= 0f
                    ? Loc.HudAuto : Mathf.RoundToInt(v) + " px");
                l.Add(Sl(EditOption.TabLook, () => Loc.HudLenMin, 0f, health ? 460f : 700f, 10f,
                    () => e.LenLo.Value, v => e.LenLo.Value = v, px, sized));
                l.Add(Sl(EditOption.TabLook, () => Loc.HudLenMax, 0f, health ? 460f : 700f, 10f,
                    () => e.LenHi.Value, v => e.LenHi.Value = v, px, sized));
                // Range 0 to 400 in steps of 5, labelled without a unit, with 0 shown as
                // automatic.
                l.Add(Sl(EditOption.TabLook, () => Loc.HudLenAt, 0f, 400f, 5f,
                    () => e.LenAt.Value, v => e.LenAt.Value = v,
                    v => v <= 0f ? Loc.HudAuto : Mathf.RoundToInt(v).ToString(), sized));
            }
            // Thickness tops out at 40 for health bars and 24 for the others.
            l.Add(Sl(EditOption.TabLook, () => Loc.HudThickness, 0f, health ? 40f : 24f, 1f,
                () => e.Thick.Value, v => e.Thick.Value = v,
                v => v <= 0f ? Loc.HudAuto : Mathf.RoundToInt(v) + " px", bar));
        }

        /// <summary>Angle of fill direction i on the horizontal or
        /// vertical bar.</summary>
        private static float FillAngle(int i, bool vertical) =>
            (vertical ? VertAngles : HorizAngles)[Mathf.Clamp(i, 0, 3)];

        /// <summary>
        /// Matches the element's rotation to the nearest of the four table angles using
        /// Mathf.DeltaAngle, which wraps around 360. For example, 359.5 on a horizontal bar is 0.5
        /// from 0 and yields index 0.
        /// </summary>
        private static int FillDir(Elem e, bool vertical) {
            float v = e.Rot;
            int best = 0;
            float bd = float.MaxValue;
            float[] pts = vertical ? VertAngles : HorizAngles;
            for (int i = 0; i < 4; i++) {
                float d = Mathf.Abs(Mathf.DeltaAngle(v, pts[i]));
                if (d < bd) { bd = d; best = i; }
            }
            // A rotation more than a degree from every entry, such as 45, gives -1, which matches
            // none of the four choices.
            return bd < 1f ? best : -1;
        }

        /// <summary>Layout switch and show-always toggles of an
        /// element that hides itself while it has nothing. Sec 1.</summary>
        public static void CenterOptions(List<EditOption> l, ConfigEntry<bool> always) {
            // The layout toggle writes the shared Plugin.CenterSplit setting, so it affects every
            // element built with these options.
            l.Add(Sec(EditOption.TabContent, () => Loc.HudSecLayout));
            l.Add(Tgs(EditOption.TabContent, new[] { Tg(() => Loc.OptCenterSplit,
                () => Plugin.CenterSplit.Value,
                v => Plugin.CenterSplit.Value = v) }));

            l.Add(Sec(EditOption.TabContent, () => Loc.HudSecShow));
            // With no entry given, one group of three show-always toggles is built for stealth,
            // stagger and piece health, each labelled with the element name, " · " and the
            // show-always text.
            if (always != null)
                l.Add(Tgs(EditOption.TabContent, new[] { Tg(() => Loc.OptShowAlways,
                    () => always.Value, v => always.Value = v) }));
            else
                l.Add(Tgs(EditOption.TabContent, new[] {
                    Tg(() => Loc.Elem("StealthIndicator") + " · " + Loc.OptShowAlways,
                        () => Plugin.StealthAlways.Value,
                        v => Plugin.StealthAlways.Value = v),
                    Tg(() => Loc.Elem("StaggerIndicator") + " · " + Loc.OptShowAlways,
                        () => Plugin.StaggerAlways.Value,
                        v => Plugin.StaggerAlways.Value = v),
                    Tg(() => Loc.Elem("PieceHealthIndicator") + " · " + Loc.OptShowAlways,
                        () => Plugin.PieceAlways.Value,
                        v => Plugin.PieceAlways.Value = v)
                }));
        }

        /// <summary>The weight indicator options. Sec 0 style,
        /// sec 1 readout.</summary>
        public static void WeightOptions(List<EditOption> l, Elem e) {
            // Variant 1 is the bar in the list below (capsule 0, bar 1, ring 2, text 3), and only
            // then are length and thickness enabled.
            var bar = new Func<bool>(() => e.Variant.Value == 1);
            l.Add(Variant(e, () => Loc.HudWeightCapsule, () => Loc.HudWeightBar,
                () => Loc.HudWeightRing, () => Loc.HudWeightText));

            l.Add(Sec(EditOption.TabContent, () => Loc.HudSecReadout));
            l.Add(Sg(EditOption.TabContent, null, () => new[] { Loc.HudWeightReadBoth, Loc.HudWeightReadCur,
                    Loc.HudReadPercent, Loc.HudReadNone },
                () => e.Readout.Value, i => e.Readout.Value = i));
            // The icon toggle writes KeyShow and the warning toggle writes Ticks, reusing those
            // entries for the weight element.
            l.Add(Tgs(EditOption.TabContent, new[] {
                Tg(() => Loc.OptWeightIcon, () => e.KeyShow.Value,
                    v => e.KeyShow.Value = v),
                Tg(() => Loc.OptWeightWarn, () => e.Ticks.Value,
                    v => e.Ticks.Value = v)
            }));

            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecLength));
            l.Add(Sl(EditOption.TabLook, () => Loc.HudFixedLength, 0f, 500f, 10f,
                () => e.Fixed.Value, v => e.Fixed.Value = v,
                v => v <= 0f ? Loc.HudAuto : Mathf.RoundToInt(v) + " px", bar));
            l.Add(Sl(EditOption.TabLook, () => Loc.HudThickness, 0f, 24f, 1f,
                () => e.Thick.Value, v => e.Thick.Value = v,
                v => v <= 0f ? Loc.HudAuto : Mathf.RoundToInt(v) + " px", bar));
        }

        /// <summary>Row or column and the running order of the new
        /// cells. Sec 0.</summary>
        public static void Cells(List<EditOption> l, Elem e) {
            l.Add(Sec(EditOption.TabLook, () => Loc.HudSecLayout));
            // Index 0 is row and 1 is column; the value is read from e.Vertical but written to
            // e.VerticalE.
            l.Add(Sg(EditOption.TabLook, null, () => new[] { Loc.HudLayRow, Loc.HudLayColumn },
                () => e.Vertical ? 1 : 0, i => e.VerticalE.Value = i == 1));
            // Reads e.Reverse but writes e.ReverseE, the same read/write split as the layout
            // choice.
            l.Add(Tgs(EditOption.TabLook, new[] { Tg(() => Loc.HudLayReverse, () => e.Reverse,
                v => e.ReverseE.Value = v) }));
        }

        /// <summary>Capacity toggle of a bar. Tgs 0.</summary>
        public static EditOption Capacity(Func<bool> get, Action<bool> set) =>
            Tgs(EditOption.TabLook, new[] { Tg(() => Loc.HudCapacity, get, set) });

        /// <summary>Keep-space toggle of the health bar, enabled only
        /// while the health capacity setting is on.</summary>
        public static EditOption KeepSpace() => Tgs(EditOption.TabLook, new[] { Tg(() => Loc.HudKeepSpace,
            () => Plugin.HealthKeepSpace.Value, v => Plugin.HealthKeepSpace.Value = v,
            () => Plugin.HealthCapacity.Value) });

        /// <summary>The countdown of an eating buff, shared by
        /// food, supernova and brawler. Sec 1.</summary>
        public static void TimeOptions(List<EditOption> l, Elem e) {
            l.Add(Tgs(EditOption.TabContent, new[] { Tg(() => Loc.HudFoodTime, () => e.TimeShow.Value,
                v => e.TimeShow.Value = v) }));
            // The gap slider runs from 0 to 40 px and is enabled only while the countdown is
            // shown.
            l.Add(Sl(EditOption.TabContent, () => Loc.HudFoodTimeGap, 0f, 40f, 1f,
                () => e.TimeGap.Value, v => e.TimeGap.Value = v,
                v => Mathf.RoundToInt(v) + " px",
                () => e.TimeShow.Value));
        }

        public static EditOption KeyOption(Elem e) =>
            Tgs(EditOption.TabContent, new[] { Tg(() => Loc.HudShowKey, () => e.KeyShow.Value,
                v => e.KeyShow.Value = v) });

        protected override bool HasRotation => true;

        /// <summary>
        /// The name is looked up from E.Key on each read.
        /// </summary>
        public override string Name => Loc.Elem(E.Key);

        public override bool Present {
            get {
                // Both On checks run first, so the rig getter is not called for an element that is
                // switched off.
                if (!E.On.Value || (_needs != null && !_needs.On.Value)) return false;
                return _rig() != null;
            }
        }

        /// <summary>
        /// Present is tested first, so by the time _rig().Shown runs the getter has just returned a
        /// non-null rig.
        /// </summary>
        public override bool Editable => Present && Shown && _rig().Shown;

        public override string IdleLabel => _idle();

        public override Rect Frame() => _rig().Frame();

        public override Vector2 Center() => _rig().Center();

        /// <summary>
        /// Anim casts the index picked from this list to Fx, so the list order lines up with Fx's
        /// numeric values.
        /// </summary>
        public override string[] AnimNames() => new[] { Loc.HudAnimFade,
            Loc.HudAnimSlide, Loc.HudAnimScale, Loc.HudAnimDrift };

        public override bool Shown {
            get => E.On.Value && !E.Hidden;
            // Showing also switches On to true; hiding only sets Hide and leaves On as it was.
            set { if (value) E.On.Value = true; E.Hide.Value = !value; }
        }

        public override int Anim {
            get => (int)E.Anim.Value;
            set => E.Anim.Value = (Fx)value;
        }

        /// <summary>
        /// Element-specific options come only from the delegate passed to the constructor.
        /// </summary>
        protected override void Specific(List<EditOption> list) => _extra?.Invoke(list);

        /// <summary>
        /// Restores visibility and the bar style: On true, Hide false, Style Bar.
        /// </summary>
        protected override void ResetExtra() {
            E.On.Value = true;
            E.Hide.Value = false;
            E.Style.Value = Look.Bar;
        }
    }
}
