/*
 * Treats each panel of the inventory screen as an editor entry, identified by a group number. -1
 * is the inventory, 0 the side tabs, 1 crafting, 2 the container, and HintsGroup the hint bar.
 * Hook attaches LiveFrame and LiveRef delegates to a Prefs element, so its frame is worked out
 * from the screen each time it is asked for. The static Hook does this for all five panels.
 * Visibility and editability depend on the inventory view and on which right-hand groups are
 * shown. Only the hint bar can be hidden, and option rows differ by group, with a size slider only
 * when the element has a Size setting.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Hud
{
    // One panel in the inventory screen.
    public sealed class WindowTarget : EditTarget
    {
        // The hint bar at the bottom-left — not a window, but it moves and fades
        // with the screen so it lines up against the frame like the tabs do.
        public const int HintsGroup = -2;

        /// <summary>
        /// The group selects the frame source, the display name and the extra option rows.
        /// </summary>
        private readonly int _group;

        public WindowTarget(Prefs.Elem e, int group) : base(e)
        {
            _group = group;
            // The constructor hooks its own element too, so it gets live delegates even without
            // the static Hook.
            Hook(e, group);
        }

        // Point the element's frame and reference at what is on screen.
        public static void Hook() { Hook(Prefs.Inventory, -1); Hook(Prefs.Tabs, 0);
            Hook(Prefs.Craft, 1); Hook(Prefs.Container, 2); Hook(Prefs.HintBar, HintsGroup); }

        private static void Hook(Prefs.Elem e, int group)
        {
            // The lambdas capture the group and recompute the frame on every call instead of
            // storing it.
            e.LiveFrame = () => FrameOf(group);
            e.LiveRef = () => RefOf(group);
        }

        private static Rect FrameOf(int group)
        {
            // With no hint bar, the frame is Rect.zero.
            if (group == HintsGroup) return Patches.InventoryGuiPatches.Hints?.ScreenFrame() ?? Rect.zero;
            // A right-hand group that is not shown gives a zero rect. Otherwise its union rect is
            // looked up by group index.
            if (group >= 0) return Inv.InventoryView.RightShown(group) ? Inv.InventoryView.RightUnions[group] : Rect.zero;
            return View == null ? Rect.zero : View.ScreenFrame();
        }

        private static Vector2 RefOf(int group)
        {
            var f = FrameOf(group);
            // The reference point is the frame's (xMin, yMax) corner, so Center() returns that
            // corner, not the middle. A zero frame gives (0, 0).
            return new Vector2(f.xMin, f.yMax);
        }

        public override bool IsTab => true;
        /// <summary>
        /// Matches Specific, which adds the size slider only when Size exists.
        /// </summary>
        public override bool Sizable => E.Size != null;
        protected override bool HasPlace => false;
        protected override bool HasCaption => false;
        protected override bool HasBehavior => false;

        private static Inv.InventoryView View => Patches.InventoryGuiPatches.View;

        public override string Name
        {
            get
            {
                if (_group == HintsGroup) return Loc.HudWinHints;
                // Group 0 is the side panel and 1 is crafting. Any other non-negative group is
                // named as the chest.
                if (_group >= 0) return _group == 0 ? Loc.HudWinSide : _group == 1
                    ? Loc.HudWinCraft : Loc.HudWinChest;
                return Loc.HudWinInventory;
            }
        }
        public override bool Present => Plugin.Active && View != null && E.Active;
        public override bool Editable
        {
            get
            {
                if (!Present) return false;
                // The hint bar is editable only while it exists and reports itself shown.
                if (_group == HintsGroup) return Patches.InventoryGuiPatches.Hints != null
                    && Patches.InventoryGuiPatches.Hints.Shown;
                // View is non-null here because Present checked it. Right-hand groups need to be
                // shown, and the inventory needs its view open.
                return _group >= 0 ? Inv.InventoryView.RightShown(_group) : !View.Closed;
            }
        }
        public override string IdleLabel => "";
        public override string[] AnimNames() => new string[0];
        public override Rect Frame() => FrameOf(_group);
        public override Vector2 Center() => RefOf(_group);

        // Only the hint bar can be hidden; the windows always count as shown.
        public override bool Shown
        {
            // Windows always report true. The hint bar combines On with Hidden.
            get => _group != HintsGroup || (E.On.Value && !E.Hidden);
            set
            {
                // Writes to window panels are dropped.
                if (_group != HintsGroup) return;
                if (value) E.On.Value = true;
                E.Hide.Value = !value;
            }
        }

        /// <summary>
        /// Inventory panels have no animation choice, so reads give 0 and writes are dropped.
        /// </summary>
        public override int Anim { get => 0; set { } }

        protected override void Specific(List<EditOption> list)
        {
            if (_group == HintsGroup)
            {
                list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecShow));
                // The toggle goes through Shown, so it uses the same On and Hide handling.
                list.Add(Tgs(EditOption.TabBehavior, Tg(() => Loc.HudEditShow, () => Shown, v => Shown = v)));
                list.Add(Sec(EditOption.TabLook, () => Loc.HudSecLook));
                // Index 0 selects capitalised keys and 1 plain ones, stored directly in Variant.
                list.Add(Sg(EditOption.TabLook, null, () => new[] { Loc.HudKeysCaps, Loc.HudKeysPlain },
                    () => E.Variant.Value, i => E.Variant.Value = i));
            }
            // Some panels carry a display option of their own.
            if (_group == 2)
            {
                // Only the container panel (group 2) gets the chest-with-tab toggle.
                list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecShow));
                list.Add(Tgs(EditOption.TabBehavior,
                    Tg(() => Loc.OptChestWithTab, () => Plugin.ChestWithTab.Value,
                        v => Plugin.ChestWithTab.Value = v)));
            }
            // Only the inventory panel (group -1) gets the toggle for hiding the HUD.
            if (_group == -1)
            {
                list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecShow));
                list.Add(Tgs(EditOption.TabBehavior,
                    Tg(() => Loc.OptTabHideHud, () => Plugin.TabHideHud.Value,
                        v => Plugin.TabHideHud.Value = v)));
            }
            // Without a Size setting, only a position heading is added, and the method returns
            // before the slider.
            if (E.Size == null)
            {
                list.Add(Sec(EditOption.TabLook, () => Loc.HudWinPosition));
                return;
            }
            list.Add(Sec(EditOption.TabLook, () => Loc.HudSecSize));
            // Same 0.5–2 range and percentage label as the other size sliders, so 0.8 shows "80%".
            list.Add(Sl(EditOption.TabLook, () => Loc.HudEditSize + (E.OwnSize ? " · " + Loc.HudOwnNote : ""),
                0.5f, 2f, 0.05f, () => E.Size.Value, v => E.Size.Value = v,
                v => Mathf.RoundToInt(v * 100) + "%"));
        }
    }
}
