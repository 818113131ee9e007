/*
 * Describes the enemy nameplates as an entry in the HUD editor, built on EditTarget over the
 * Prefs.Enemies element. It has no frame, no centre point, no animations and is not editable on
 * screen, so it shows up only as rows of options. Those sliders, toggles and choices read and
 * write the Plugin config values and the element's own settings directly. Shown combines E.On with
 * E.Hidden. ResetExtra puts back the visibility flags and two of the plate settings.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Hud
{
    // The enemy nameplate preview — same numbers the plates draw with.
    public sealed class EnemyTarget : EditTarget
    {
        /// <summary>
        /// Passing Prefs.Enemies to the base makes E refer to that element's settings in every
        /// member below.
        /// </summary>
        public EnemyTarget() : base(Prefs.Enemies) { HasAccent = true; }
        protected override bool Plain => true;
        public override bool CanAttach => false;
        public override string Name => Loc.Elem("EnemyBars");
        public override bool Present => E.On.Value;
        public override bool Editable => false;
        public override string IdleLabel => "";
        /// <summary>
        /// A zero frame and centre, together with Editable being false, give the editor nothing to
        /// place on screen.
        /// </summary>
        public override Rect Frame() => Rect.zero;
        public override Vector2 Center() => Vector2.zero;
        public override string[] AnimNames() => new string[0];

        /// <summary>
        /// Reads always give 0 and writes are dropped, which matches the empty AnimNames list.
        /// </summary>
        public override int Anim { get => 0; set { } }
        public override bool Shown
        {
            get => E.On.Value && !E.Hidden;
            // Showing turns On back on as well as clearing Hide. Hiding sets only Hide and leaves
            // On as it was.
            set { if (value) E.On.Value = true; E.Hide.Value = !value; }
        }

        protected override void Specific(List<EditOption> list)
        {
            list.Add(Sec(EditOption.TabLook, () => Loc.HudSecSize));
            // The size runs from 0.5 to 2 in steps of 0.05 and is shown as a percentage, so 1.25
            // reads "125%". The note is appended while the element keeps its own size.
            list.Add(Sl(EditOption.TabLook, () => Loc.HudEditSize + (E.OwnSize ? " · " + Loc.HudOwnNote : ""),
                0.5f, 2f, 0.05f, () => E.Size.Value, v => E.Size.Value = v,
                v => Mathf.RoundToInt(v * 100) + "%"));
            list.Add(Sl(EditOption.TabLook, () => Loc.OptEnemyNameScale, 0.6f, 2f, 0.05f,
                () => Plugin.EnemyNameScale.Value, v => Plugin.EnemyNameScale.Value = v,
                v => Mathf.RoundToInt(v * 100) + "%"));

            list.Add(Sec(EditOption.TabLook, () => Loc.HudSecPlate));
            list.Add(Tgs(EditOption.TabLook,
                Tg(() => Loc.OptEnemyCompact, () => Plugin.EnemyCompact.Value,
                    v => Plugin.EnemyCompact.Value = v),
                Tg(() => Loc.OptEnemyNameBack, () => Plugin.EnemyNameBack.Value,
                    v => Plugin.EnemyNameBack.Value = v, () => !Plugin.EnemyCompact.Value),
                Tg(() => Loc.OptEnemyNameDecor, () => Plugin.EnemyNameDecor.Value,
                    v => Plugin.EnemyNameDecor.Value = v, () => !Plugin.EnemyCompact.Value)));

            list.Add(Sec(EditOption.TabContent, () => Loc.HudSecInfo));
            list.Add(Tgs(EditOption.TabContent,
                Tg(() => Loc.OptEnemyNames, () => Plugin.EnemyNames.Value,
                    v => Plugin.EnemyNames.Value = v),
                Tg(() => Loc.OptHealthInside, () => Plugin.HealthInside.Value,
                    v => Plugin.HealthInside.Value = v)));
            // The chosen index is cast straight to BossHpMode, so the three names must follow that
            // enum's order. The row is enabled only when the network policy allows health numbers.
            list.Add(Sg(EditOption.TabContent, () => Loc.OptEnemyHealth,
                () => new[] { Loc.BossHpHidden, Loc.BossHpValues, Loc.BossHpPercent },
                () => (int)Plugin.EnemyHealth.Value,
                i => Plugin.EnemyHealth.Value = (Plugin.BossHpMode)i,
                () => Net.Policy.CanHealthNumbers));
            // The value is stored and displayed rounded to a whole number, from 1 to 8 stars.
            list.Add(Sl(EditOption.TabContent, () => Loc.OptMaxStars, 1, 8, 1,
                () => Plugin.MaxStars.Value,
                v => Plugin.MaxStars.Value = Mathf.RoundToInt(v),
                v => Mathf.RoundToInt(v).ToString()));
            list.Add(Sg(EditOption.TabContent, () => Loc.OptStarAlign,
                () => new[] { Loc.AlignLeft, Loc.AlignCenter, Loc.AlignRight },
                () => Plugin.EnemyStarAlign.Value == Plugin.StarAlign.Left ? 0
                    : Plugin.EnemyStarAlign.Value == Plugin.StarAlign.Center ? 1 : 2,
                i => Plugin.EnemyStarAlign.Value = i == 0 ? Plugin.StarAlign.Left
                    : i == 1 ? Plugin.StarAlign.Center : Plugin.StarAlign.Right));
        }

        /// <summary>
        /// Restores visibility, sets the name scale back to 1 and turns compact plates off. No
        /// other plate setting is changed here.
        /// </summary>
        protected override void ResetExtra()
        {
            E.On.Value = true;
            E.Hide.Value = false;
            Plugin.EnemyNameScale.Value = 1f;
            Plugin.EnemyCompact.Value = false;
        }
    }
}
