/*
 * Presents a HUD element registered through an ExtRig as an editor entry. Its name, presence,
 * frame and centre come from the rig, and its colour and caption controls depend on what the
 * element Wants. Specific adds a size slider, then a skin picker when the source offers more than
 * one skin, then the source's non-colour options. Late adds the colour options afterwards. Mine
 * groups options under section headings per tab, and Add turns each HudOption into an EditOption
 * according to its kind. ResetExtra clears the wanted colour settings, the skin and every source
 * option.
 */
using System.Collections.Generic;
using TalmeVik.API;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Hud
{
    // A HUD element another mod registered — size, position, anchor, and
    // whatever it chose to offer, drawn from its own option list. New options
    // it adds appear here on their own, translated where it registered them.
    public sealed class ExtTarget : EditTarget
    {
        /// <summary>
        /// The rig supplies the element, name, liveness, frame, centre and option source.
        /// </summary>
        private readonly ExtRig _rig;

        public ExtTarget(ExtRig rig) : base(rig.E)
        {
            _rig = rig;
            // The accent is offered only when the element asks for one.
            HasAccent = rig.E.Wants(HudWants.Accent);
        }

        protected override bool HasPlace => false;
        protected override bool HasCaption => E.Wants(HudWants.Caption);
        /// <summary>
        /// Colour controls appear if the element wants any one of tint, accent, background or
        /// transparency.
        /// </summary>
        protected override bool HasColors => E.Wants(HudWants.Tint) || E.Wants(HudWants.Accent)
            || E.Wants(HudWants.Background) || E.Wants(HudWants.Transparency);
        protected override bool HasRotation => true;

        public override string Name => _rig.Name;
        public override bool Present => _rig.Alive && E.On.Value;
        /// <summary>
        /// Editing requires the element to be present, shown by its own flags, and also reported as
        /// shown by the rig.
        /// </summary>
        public override bool Editable => Present && Shown && _rig.Shown;
        public override string IdleLabel => Loc.HudIdleNothing;
        public override Rect Frame() => _rig.Frame();
        public override Vector2 Center() => _rig.Center();
        public override string[] AnimNames() => new[]
        {
            Loc.HudAnimFade, Loc.HudAnimSlide, Loc.HudAnimScale, Loc.HudAnimDrift
        };

        public override bool Shown
        {
            get => E.On.Value && !E.Hidden;
            set { if (value) E.On.Value = true; E.Hide.Value = !value; }
        }

        /// <summary>
        /// Converts between the editor's int and Prefs.Fx in both directions by casting.
        /// </summary>
        public override int Anim { get => (int)E.Anim.Value; set => E.Anim.Value = (Prefs.Fx)value; }

        protected override void Specific(List<EditOption> list)
        {
            list.Add(Sec(EditOption.TabLook, () => Loc.HudSecSize));
            list.Add(Sl(EditOption.TabLook, () => Loc.HudEditSize + (E.OwnSize ? " · " + Loc.HudOwnNote : ""),
                0.5f, 2f, 0.05f, () => E.Size.Value, v => E.Size.Value = v,
                v => Mathf.RoundToInt(v * 100) + "%"));

            var src = _rig.Source;
            var skins = src.Skins;
            // With zero or one skin there is nothing to choose, so no style section is added.
            if (skins.Count > 1)
            {
                // The names are rebuilt from each skin's Name() every time the list is asked for.
                System.Func<string[]> names = () =>
                {
                    var n = new string[skins.Count];
                    for (int i = 0; i < n.Length; i++) n[i] = skins[i].Name();
                    return n;
                };
                // Finds the position of the current skin id. If no skin matches, it falls back to
                // index 0.
                System.Func<int> sin = () =>
                {
                    var id = src.Skin;
                    for (int i = 0; i < skins.Count; i++) if (skins[i].Id == id) return i;
                    return 0;
                };
                // Indexes outside the skin list are ignored rather than passed on to SetSkin.
                System.Action<int> sset = i => { if (i >= 0 && i < skins.Count) src.SetSkin(skins[i].Id); };
                list.Add(Sec(EditOption.TabLook, () => Loc.HudEditStyle));
                // Up to four skins are shown as a segmented row without a title. More skins use a
                // select list instead.
                list.Add(skins.Count <= 4 ? Sg(EditOption.TabLook, null, names, sin, sset)
                    : new EditOption { Tab = EditOption.TabLook, Kind = EditKind.Select, Names = names, GetI = sin, SetI = sset });
            }

            // The colour options are held back here because Late adds them.
            Mine(list, colors: false);
        }

        // The colours sit with the ones HUD·Look keeps, so they are added after
        // that section instead of among the size and skin rows above.
        protected override void Late(List<EditOption> list) => Mine(list, colors: true);

        /// <summary>
        /// panel remembers the last heading written for each tab index, so the six slots limit tab
        /// indexes to 0–5. A new heading is added whenever an option's section text differs from
        /// the previous one in its tab. For example, sections X, X, Y, X in one tab produce
        /// headings X, Y, X. A null section compares as the mod-options heading text.
        /// </summary>
        private void Mine(List<EditOption> list, bool colors)
        {
            var all = _rig.Source.Options;
            var panel = new string[6];
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                var tab = TabOf(o.Tab);
                // The colour pass keeps only colour-tab options, and the other pass keeps
                // everything else.
                if ((tab == EditOption.TabColors) != colors) continue;
                var sec = o.Section == null ? Loc.HudSecModOptions : Safe(o.Section);
                if (panel[tab] != sec)
                {
                    panel[tab] = sec;
                    // The heading captures the section delegate rather than its text, so the title
                    // is evaluated again through Safe each time it is drawn.
                    var cur = o.Section;
                    list.Add(Sec(tab, cur == null ? (System.Func<string>)(() => Loc.HudSecModOptions)
                        : () => Safe(cur)));
                }
                Add(list, tab, o);
            }
        }

        /// <summary>
        /// Tabs with no listed case go to the look tab.
        /// </summary>
        private static int TabOf(HudTab t)
        {
            switch (t)
            {
                case HudTab.Extra: return EditOption.TabBehavior;
                case HudTab.Color: return EditOption.TabColors;
                case HudTab.Function: return EditOption.TabContent;
                default: return EditOption.TabLook;
            }
        }

        /// <summary>
        /// Null or an exception from the registering mod's text function becomes an empty string
        /// instead of propagating.
        /// </summary>
        private static string Safe(System.Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }

        private static void Add(List<EditOption> list, int tab, HudOption o)
        {
            System.Func<string> title = o.Title;
            // Usability is read from the option on each check, not captured once here.
            System.Func<bool> usable = () => o.Usable;
            switch (o.Kind)
            {
                case HudOptionKind.Toggle:
                    list.Add(Tgs(tab, Tg(title, () => o.Bool, v => o.Set(v), usable)));
                    break;
                case HudOptionKind.Choice:
                    System.Func<string[]> choice = () =>
                    {
                        var names = o.Names();
                        // An empty name list is replaced by a single "-" so the control always has
                        // at least one entry.
                        return names.Length == 0 ? new[] { "-" } : names;
                    };
                    // Keeps the index within the current names. With three names, an index of 5
                    // gives 2. With no names it gives 0.
                    System.Func<int> cur = () => Mathf.Clamp(o.Index, 0, Mathf.Max(0, o.Names().Length - 1));
                    // The count is checked once, when the row is built. Four or fewer choices
                    // become a titled segmented row. More become a heading carrying the title,
                    // followed by an unlabelled select.
                    if (o.Names().Length <= 4)
                        list.Add(Sg(tab, title, choice, cur, k => o.Set(k), usable));
                    else
                    {
                        list.Add(Sec(tab, title));
                        list.Add(new EditOption { Tab = tab, Kind = EditKind.Select,
                            Names = choice, GetI = cur, SetI = new System.Action<int>(k => o.Set(k)), Enabled = usable });
                    }
                    break;
                case HudOptionKind.Number:
                    // Without a positive step, one hundredth of the range is used, so Min 0 and
                    // Max 50 give 0.5. If Max is not above Min, the step falls to 0.01.
                    float step = o.Step > 0 ? o.Step : (o.Max - o.Min) / 100f;
                    if (step <= 0) step = 0.01f;
                    list.Add(Sl(tab, title, o.Min, o.Max, step, () => o.Number, v => o.Set(v), o.Shown, usable));
                    break;
                case HudOptionKind.Colour:
                    list.Add(new EditOption { Tab = tab, Kind = EditKind.Color, Label = title,
                        GetS = () => o.Value, SetS = v => o.Set(v ?? ""), Enabled = usable });
                    break;
                default:
                    // Any other kind becomes a text field limited to 200 characters, and null is
                    // stored as an empty string.
                    list.Add(new EditOption { Tab = tab, Kind = EditKind.Text, Label = title,
                        GetS = () => o.Text, SetS = v => o.Set(v ?? ""), Enabled = usable, Limit = 200 });
                    break;
            }
        }

        protected override void ResetExtra()
        {
            E.On.Value = true;
            E.Hide.Value = false;
            // Each colour setting is reset only if the element wants it. Tint and accent are set
            // to empty, background to 1 and transparency to -1.
            if (E.Wants(HudWants.Tint)) E.TintS.Value = "";
            if (E.Wants(HudWants.Accent)) E.AccentS.Value = "";
            if (E.Wants(HudWants.Background)) E.BackK.Value = 1f;
            if (E.Wants(HudWants.Transparency)) E.Transp.Value = -1f;
            var src = _rig.Source;
            src.SetSkin("");
            var all = src.Options;
            // Resets each option the source currently lists.
            for (int i = 0; i < all.Count; i++) all[i].Reset();
        }
    }
}
