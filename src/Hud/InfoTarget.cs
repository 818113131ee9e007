/*
 * Adapts the world info card to the shared edit framework. Presence and editability come from the
 * InfoView singleton, which also supplies the frame and center. Visibility, animation and every
 * option read and write persistent prefs, some through E and some directly from Prefs or Plugin.
 * Specific builds the option list for the Look and Content tabs, and ResetExtra puts those prefs
 * back to their defaults.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;
using static LanlaNia.Core.Prefs;
using static LanlaNia.Hud.EditTarget;
using static LanlaNia.Core.Loc;

namespace LanlaNia.Hud
{
  /// <summary>World info card editor - an Edit target, like the Map and Compass.</summary>
  public sealed class InfoTarget : EditTarget
  {
    public InfoTarget() : base(Prefs.Info) { HasAccent = true; }

    static InfoView View { get { return InfoView.Instance; } }

    public override string Name { get { return Elem("WorldInfo"); } }
    public override bool Present { get { return View != null; } }
    /// <summary>
    /// Three checks must all pass: the view exists, the card's own pref-driven Shown is true, and
    /// the view itself reports Shown.
    /// </summary>
    public override bool Editable { get { return View != null && Shown && View.Shown; } }
    public override string IdleLabel { get { return HudIdleStable; } }
    public override Rect Frame() { return View.Frame(); }
    public override Vector2 Center() { return View.Center(); }
    public override string[] AnimNames()
    {
      return new[] { HudAnimFade, HudAnimSlide, HudAnimScale, HudAnimDrift };
    }

    public override bool Shown
    {
      get { return E.On.Value && !E.Hidden; }
      // Showing turns E.On on and clears E.Hide, but hiding only sets E.Hide and leaves E.On as it
      // was.
      set
      {
        if (value) E.On.Value = true;
        E.Hide.Value = !value;
      }
    }
    /// <summary>
    /// The int is the underlying value of Fx, so the order of AnimNames is tied to Fx's numbering.
    /// </summary>
    public override int Anim { get { return (int)E.Anim.Value; } set { E.Anim.Value = (Fx)value; } }

    protected override void Specific(List<EditOption> list)
    {
      list.Add(Sec(EditOption.TabLook, () => HudSecText));
      // The slider runs from 0.6 to 2 in steps of 0.05, and its label shows a percent: 1.25 gives
      // "125%".
      list.Add(Sl(EditOption.TabLook, () => HudEditText, 0.6f, 2f, 0.05f, () => E.TextK.Value,
        v => E.TextK.Value = v, v => Mathf.RoundToInt(v * 100) + "%"));

      list.Add(Sg(EditOption.TabLook, () => HudEditStyle, () => new[] { HudInfoCard, HudInfoStrip },
        () => E.Variant.Value, i => E.Variant.Value = i));
      list.Add(Sg(EditOption.TabLook, () => HudEditShape, () => new[] { HudShapeRounded, HudCompassPill, HudShapeSharp },
        () => InfoShape.Value, i => InfoShape.Value = i));
      // Index i is cast straight to Align, so the option order Sides, Center must match the enum's
      // numeric values.
      list.Add(Sg(EditOption.TabLook, () => HudEditAlign, () => new[] { HudAlignSides, HudAlignCenter },
        () => (int)InfoAlign.Value, i => InfoAlign.Value = (Align)i));

      // Each caption is independent, so the wind field can be cut down (icon only) or
      // built up (icon+caption+bar).
      list.Add(Sec(EditOption.TabContent, () => HudInfoWind, () => InfoWind.Value, v => InfoWind.Value = v));
      // All three toggles get the same InfoWind getter that the section header above writes.
      list.Add(Tgs(EditOption.TabContent,
        Tg(() => HudInfoWindIcon, () => InfoWindIcon.Value, v => InfoWindIcon.Value = v, () => InfoWind.Value),
        Tg(() => HudInfoCaption, () => InfoWindLabel.Value, v => InfoWindLabel.Value = v, () => InfoWind.Value),
        Tg(() => HudInfoBars, () => InfoWindBars.Value, v => InfoWindBars.Value = v, () => InfoWind.Value)));

      list.Add(Sec(EditOption.TabContent, () => HudSecDay));
      list.Add(Tgs(EditOption.TabContent,
        Tg(() => HudInfoDay, () => InfoDay.Value, v => InfoDay.Value = v),
        Tg(() => HudInfoGameTime, () => InfoGameTime.Value, v => InfoGameTime.Value = v),
        Tg(() => HudInfoDayIcon, () => InfoDayIcon.Value, v => InfoDayIcon.Value = v)));

      list.Add(Sec(EditOption.TabContent, () => HudInfoReal));
      // Same index-to-enum cast: Off, 24-hour and 12-hour must follow ClockMode's numbering.
      list.Add(Sg(EditOption.TabContent, null, () => new[] { ClockOff, Clock24, Clock12 },
        () => (int)Plugin.RealClock.Value, i => Plugin.RealClock.Value = (Plugin.ClockMode)i));
      list.Add(Tgs(EditOption.TabContent,
        Tg(() => HudInfoDate, () => InfoDate.Value, v => InfoDate.Value = v, Real),
        Tg(() => HudInfoClock, () => InfoClock.Value, v => InfoClock.Value = v, Real),
        Tg(() => HudInfoRealIcon, () => InfoRealIcon.Value, v => InfoRealIcon.Value = v, Real)));
    }

    // A Real block only does something with the clock on.
    static bool Real() { return Plugin.RealClock.Value != Plugin.ClockMode.Off; }

    protected override void ResetExtra()
    {
      E.On.Value = true;
      E.Hide.Value = false;
      Plugin.RealClock.Value = Plugin.ClockMode.Off;
      // The chained assignment sets all four wind prefs to true.
      InfoWind.Value = InfoWindIcon.Value = InfoWindLabel.Value = InfoWindBars.Value = true;
      InfoDay.Value = InfoGameTime.Value = InfoDayIcon.Value = true;
      InfoDate.Value = InfoClock.Value = InfoRealIcon.Value = true;
      InfoAlign.Value = Align.Sides;
      // Shape 0 is the first choice in the shape list above, HudShapeRounded.
      InfoShape.Value = 0;
    }
  }
}
