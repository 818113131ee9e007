using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using System.Collections.Generic;
using UnityEngine;
using static LanlaNia.Patches.InventoryGuiPatches;

namespace LanlaNia.Inv
{
    public static class PadNav
    {
        private static FocusRing _ring;
        private static Target _cur;
        private static bool _has;

        public static bool Active { get; private set; }
        public static bool Crafting { get; private set; }
        public static GridSkin.Cellv Focus
        {
            get { return _has && !_cur.Trash ? _cur.Cell : null; }
        }
        public static RectTransform FocusRt { get { return _has ? _cur.Rt : null; } }
        public static bool OnTrash { get { return _has && _cur.Trash; } }
        // inventory the pad's cursor is on right now, when the pad is driving
        // one of ours (player, chest, pack, or the fixed view) - else null.
        public static InventoryGrid FocusGrid
        {
            get { return _has && !_cur.Trash ? _cur.Grid : null; }
        }
        // the pad's focus ring
        public static LanlaNia.Components.FocusRing Ring { get { return _ring; } }

        public static bool Owns(InventoryGrid grid)
        {
            // Only our grids are claimed, and none while another inventory mod has taken over or
            // our view is missing.
            if (!Plugin.Active || View == null || Mods.Foreign.Inventory || grid == null) return false;
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && grid == gui.m_playerGrid) return true;
            if (Chest != null && grid == Chest.Grid) return true;
            if (Backpack != null && grid == Backpack.Grid) return true;
            if (grid == View.QuiverGrid || grid == View.CustomGrid) return true;
            return false;
        }

        private static readonly List<Target> Targets = new List<Target>(128);
        private static readonly List<RectTransform> Buttons = new List<RectTransform>(16);
        private static int _lastGroup = -1;
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> Selected =
            AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");

        // every navigable stop, rebuilt whenever the pad drives the panel. a
        // cell keeps its grid and skin cell, and the view that shows it so a
        // scrolled row can be revealed
        private struct Target
        {
            public InventoryGrid Grid;  // the grid the cell belongs to, else null
            public GridSkin.Cellv Cell; // the skin cell, else null
            public RectTransform Rt;    // always - this is what the ring measures
            public ContainerView Owner; // who shows this cell, for scrolled reveal
            public bool Trash;          // not a cell, the junk bin drop target
            public bool Button;         // a stack or bulk button in the panel
            public UIInputHandler Ih;   // to click one
            public Vector2 Center;      // the move pick reads this every move
        }

        private static bool Busy(InventoryGui gui)
        {
            if (Dialogs(gui)) return true;
            int g = gui.ActiveGroup;
            // Groups 0 and 1 are the grids. Anything else belongs to another screen.
            return g != 0 && g != 1; // 2 tabs and 3 craft are their own screens, not lost
        }

        // any window or part of the inventory open over the grids - craft/tabs keep the grids, this doesn't
        private static bool Dialogs(InventoryGui gui)
        {
            if (Dialog.AnyOpen) return true;
            if ((Settings != null && Settings.Wanted) || (Trash != null && Trash.Shown)
                || (Split != null && Split.Shown)) return true;
            if ((LanlaNia.Patches.InventoryGuiPatches.Unlocks != null && LanlaNia.Patches.InventoryGuiPatches.Unlocks.Shown) || (Variants != null && Variants.Shown)) return true;
            if ((Recycles != null && Recycles.Shown) || (Enchant != null && Enchant.Shown)) return true;
            return gui.m_trophiesPanel.activeSelf || gui.m_achievementsPanel.gameObject.activeSelf
                || gui.m_skillsDialog.gameObject.activeSelf || gui.m_textsDialog.gameObject.activeSelf;
        }

        private static void Rest(FocusRing ring) { if (ring != null) { ring.Hide(); ring.Tick(); } }

        private static PadScope _tabsScope;
        private static FocusRing _craftRing;

        // the tabs page: our rings rest and a pad scope over the tabs panel
        // drives it instead
        private static bool TabsTick(InventoryGui gui, bool on)
        {
            TabsView t = Tabs;
            if (!on || gui.ActiveGroup != 2 || t == null || !t.Panel || !t.Panel.gameObject.activeInHierarchy
                || Dialogs(gui))
            {
                if (_tabsScope != null) _tabsScope.Release();
                return false;
            }
            // Leave runs before Active is cleared, while the old focus still exists, so its exit
            // handler fires.
            if (Active) { Leave(); Active = false; }
            Rest(_ring);
            Rest(_craftRing);
            Nav(false);
            if (_tabsScope == null) _tabsScope = new PadScope(t.Panel);
            _tabsScope.Drive();
            return true;
        }

        // craft screen: feed it the pad and put a ring around whatever row it targets
        private static bool CraftTick(InventoryGui gui, bool on)
        {
            CraftView cv = Craft;
            bool live = on && gui.ActiveGroup == 3 && cv != null && cv.Applied && cv.Shown && !Dialogs(gui);
            Crafting = live;
            if (!live) { Rest(_craftRing); return false; }
            if (Active) { Leave(); Active = false; }
            Rest(_ring);
            Nav(false);
            if (_craftRing == null) _craftRing = new FocusRing(cv.Panel, "padfocus");
            cv.PadTick();
            RectTransform rt = cv.PadRow();
            if (rt) _craftRing.Target(rt);
            else _craftRing.Hide();
            _craftRing.Tick();
            return true;
        }

        public static void Tick(InventoryGui gui)
        {
            bool on = gui != null && HudRoot.InventoryOpen && Pad.On && View != null && Plugin.Active && !Mods.Foreign.Inventory
                && !CraftView.Typing && !Console.IsVisible();
            if (on && _ring == null) _ring = new FocusRing(View.Root, "padfocus");
            Pad.NavOff(8, PadScope.Busy);
            // Craft and tabs are claimed before the busy check because Busy treats groups 2 and 3
            // as busy. Checked after it, those screens would only ever reach the rest branch.
            if (CraftTick(gui, on)) return;
            if (TabsTick(gui, on)) return;
            if (!on || Busy(gui))
            {
                // The focus is dropped and the game's own navigation is restored while dialogs or
                // other screens hold the pad.
                if (Active) Leave();
                Nav(true);
                Active = false;
                // Cleared so that coming back is treated as fresh and not as a group change.
                _lastGroup = -1;
                Rest(_ring);
                return;
            }
            Collect(gui);
            Nav(false);
            // Targets are rebuilt every tick. A stop that fails to match the new list means its
            // view closed or its cell went away.
            if (!Active || !_has || !Alive(_cur))
            {
                Active = true;
                FocusFirst(gui); // no focus yet, or the focused stop went away
            }
            else if (gui.ActiveGroup != _lastGroup && _lastGroup >= 0)
                FocusGroup(gui, gui.ActiveGroup); // the group changed - follow it
            // Recorded before the move and the actions, so a Set inside them that changes the
            // group is not taken for a user switch.
            _lastGroup = gui.ActiveGroup;
            Vector2Int d = Pad.Dir();
            if (d != Vector2Int.zero)
            {
                // LT with a direction bumps the stack panel instead of moving. Up passes 1 and
                // down passes 0.
                if (Pad.Held(Pad.Btn.LT))
                {
                    if (d.y != 0 && View.PadStack(d.y >= 0 ? 1 : 0)) Click.Play(); // bump just the panel - no move, no pick
                }
                else Move(gui, new Vector2(d.x, d.y));
            }
            if (_has) Act();
            // Act can run a handler that switches the active group. Recording it again stops the
            // next tick from reading that as a group change and jumping the focus.
            _lastGroup = gui.ActiveGroup;
            if (_has) _ring.Target(_cur.Rt);
            else _ring.Hide();
            _ring.Tick();
        }

        // a group switch moves the aim too: land on the cell of that group's grid
        // nearest to where you were
        private static void FocusGroup(InventoryGui gui, int group)
        {
            InventoryGrid grid = null;
            if (group == 1) grid = gui.m_playerGrid;
            else if (group == 0 && Chest != null && Chest.Shown) grid = Chest.Grid;
            else if (group == 0 && Backpack != null && Backpack.Shown) grid = Backpack.Grid;
            // If the focus is already on a cell of that grid, it stays where it is.
            if (grid == null || (_has && !_cur.Trash && !_cur.Button && _cur.Grid == grid)) return;
            // With no focus yet, distances are measured from the world origin.
            Vector2 from = _has ? CenterOf(_cur.Rt) : Vector2.zero;
            int pick = -1; float best = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                Target t = Targets[i];
                if (t.Trash || t.Button || t.Grid != grid) continue;
                float s = (t.Center - from).sqrMagnitude;
                if (s < best) { best = s; pick = i; }
            }
            if (pick >= 0) Set(gui, Targets[pick]);
        }

        private static void Nav(bool on)
        {
            Pad.NavOff(1, !on);
        }

        // keyboard or a ctrl-click put the inventory cursor on a cell, and the
        // pad's idea of focus has to follow, or it is one cell stale
        public static bool FocusCell(InventoryGrid grid, int x, int y)
        {
            InventoryGui gui = InventoryGui.instance;
            // Before the pad has taken over, the targets may be stale, so nothing is matched.
            if (!Active || gui == null) return false;
            for (int i = 0; i < Targets.Count; i++)
            {
                Target t = Targets[i];
                // Trash and button stops are skipped first because they carry no cell to compare.
                if (t.Trash || t.Grid != grid || t.Cell.X != x || t.Cell.Y != y) continue;
                Set(gui, t);
                return true;
            }
            return false;
        }

        private static void Collect(InventoryGui gui)
        {
            Targets.Clear();
            Add(gui.m_playerGrid, View.CellSkin, null);
            if (Chest != null && Chest.Shown) Add(Chest.Grid, Chest.CellSkin, Chest);
            if (Backpack != null && Backpack.Shown) Add(Backpack.Grid, Backpack.CellSkin, Backpack);
            // the quiver grid, when there is one, folds in here
            InventoryGrid qv = View.QuiverGrid;
            if (qv != null) Add(qv, View.QuiverSkin, null);
            RectTransform trash = View.TrashRt;
            // The bin is a stop only while it is shown and the trash setting is on.
            if (trash && trash.gameObject.activeInHierarchy && Plugin.Trash.Value)
                Targets.Add(new Target { Trash = true, Rt = trash, Center = CenterOf(trash) });
            // the stack and bulk buttons that take a left click
            Buttons.Clear();
            View.PadButtons(Buttons);
            if (Chest != null && Chest.Shown) Chest.PadButtons(Buttons);
            if (Backpack != null && Backpack.Shown) Backpack.PadButtons(Buttons);
            for (int i = 0; i < Buttons.Count; i++)
            {
                UIInputHandler ih = Buttons[i].GetComponent<UIInputHandler>();
                // Only buttons with a left click handler become stops, because A on a button
                // always calls that handler.
                if (ih != null && ih.m_onLeftClick != null)
                    Targets.Add(new Target { Button = true, Rt = Buttons[i], Ih = ih, Center = CenterOf(Buttons[i]) });
            }
        }

        // every live cell of a grid's skin; hidden or faded ones are not navigable
        private static void Add(InventoryGrid grid, GridSkin skin, ContainerView owner)
        {
            if (grid == null || skin == null) return;
            List<GridSkin.Cellv> cells = skin.Cells;
            for (int i = 0; i < cells.Count; i++)
            {
                GridSkin.Cellv c = cells[i];
                if (c.Slot == null || !c.El || !c.El.gameObject.activeInHierarchy) continue;
                RectTransform rt = (RectTransform)c.El.transform;
                CanvasGroup cg = c.El.GetComponent<CanvasGroup>();
                // Cells faded below half opacity count as hidden and are skipped.
                if (cg && cg.alpha < 0.5f) continue;
                Targets.Add(new Target { Grid = grid, Cell = c, Rt = rt, Owner = owner, Center = CenterOf(rt) });
            }
        }

        private static Vector2 CenterOf(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            // Corners 0 and 2 are opposite corners in world space, so their midpoint is the centre
            // even after scaling.
            return new Vector2((Corners[0].x + Corners[2].x) * 0.5f, (Corners[0].y + Corners[2].y) * 0.5f);
        }

        private static bool Same(Target a, Target b)
        {
            // Buttons compare by their transform. Any trash equals any trash. Cells compare by
            // skin cell reference, which holds across rebuilds only while the skin keeps the same
            // cell objects.
            if (a.Button || b.Button) return a.Button && b.Button && a.Rt == b.Rt;
            if (a.Trash) return b.Trash;
            return !b.Trash && ReferenceEquals(a.Cell, b.Cell);
        }

        private static bool Alive(Target t)
        {
            for (int i = 0; i < Targets.Count; i++) if (Same(Targets[i], t)) return true;
            return false;
        }

        // the top left cell of the player grid, else the first stop there is
        private static void FocusFirst(InventoryGui gui)
        {
            int pick = -1;
            float best = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                Target t = Targets[i];
                if (t.Trash || t.Grid != gui.m_playerGrid) continue;
                // Higher on screen wins first, and within a row the smaller x wins. A y step of 1
                // outweighs 10000 units of x, so the top row is always chosen before the left
                // column.
                float s = -t.Center.y * 10000f + t.Center.x;
                if (s < best) { best = s; pick = i; }
            }
            // When the player grid has no live cells, fall back to whatever stop was collected
            // first.
            if (pick < 0 && Targets.Count > 0) pick = 0;
            if (pick >= 0) Set(gui, Targets[pick]);
            else _has = false;
        }

        // nearest step from the whole panel: every stop ahead of us, its
        // distance off the axis weighted hard against it, so a little sideways
        // beats a long way across
        private static void Move(InventoryGui gui, Vector2 dir)
        {
            // With no focus yet, a move only places the ring on the first stop, so the first press
            // after opening never skips a cell.
            if (!_has) { FocusFirst(gui); return; }
            Vector2 from = CenterOf(_cur.Rt);
            int pick = -1; float best = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                Target t = Targets[i];
                if (Same(t, _cur)) continue;
                Vector2 d = t.Center - from;
                float dot = d.x * dir.x + d.y * dir.y;
                // Stops less than 8 units ahead count as level with us, not ahead, so a cell in
                // the same row is never picked by an up or down press.
                if (dot < 8f) continue;
                float perp = Mathf.Abs(d.x * dir.y - d.y * dir.x);
                // The sideways offset costs 2.5 times the forward distance. With a stop 40 ahead
                // and 10 off the axis (40 + 25 = 65) and one 20 ahead and 20 off (20 + 50 = 70),
                // the first wins.
                float s = dot + perp * 2.5f;
                if (s < best) { best = s; pick = i; }
            }
            if (pick < 0) return; // a wall
            Set(gui, Targets[pick]);
            Click.Play();
        }

        private static void Set(InventoryGui gui, Target t)
        {
            // The old stop gets its exit call before the new one's enter, so two tooltips are
            // never shown at once.
            if (_has && !Same(_cur, t)) Leave();
            bool already = _has && Same(_cur, t);
            _cur = t;
            _has = true;
            // Focusing the stop we are already on skips enter, reveal and selection, so the
            // tooltip is not reopened each time.
            if (already) return;
            if (t.Trash || t.Button)
            {
                UIInputHandler ih = t.Rt.GetComponent<UIInputHandler>();
                if (ih != null && ih.m_onPointerEnter != null) ih.m_onPointerEnter(ih); // a button's tooltip
                return;
            }
            if (t.Owner != null) t.Owner.Reveal(t.Cell.Y); // scrolled views bring the row into sight
            // the grid's own selection follows, and its group becomes the active one
            Selected(t.Grid) = new Vector2i(t.Cell.X, t.Cell.Y);
            int g = System.Array.IndexOf(gui.m_uiGroups, t.Grid.m_uiGroup);
            // The group only changes when it is known, not already current and not active, to
            // avoid resetting a group that is in use.
            if (g >= 0 && g != gui.ActiveGroup && t.Grid.m_uiGroup != null && !t.Grid.m_uiGroup.IsActive)
                CraftState.SetActiveGroup(gui, g, false);
            if (t.Cell.Enter != null && t.Cell.Ih) t.Cell.Enter(t.Cell.Ih);
        }

        private static void Leave()
        {
            if (!_has) return;
            if (_cur.Trash || _cur.Button)
            {
                UIInputHandler ih = _cur.Rt ? _cur.Rt.GetComponent<UIInputHandler>() : null;
                if (ih != null && ih.m_onPointerExit != null) ih.m_onPointerExit(ih);
            }
            else if (_cur.Cell != null && _cur.Cell.Exit != null && _cur.Cell.Ih) _cur.Cell.Exit(_cur.Cell.Ih);
            _has = false;
        }

        private static void Act()
        {
            bool lt = Pad.Held(Pad.Btn.LT), rt = Pad.Held(Pad.Btn.RT);
            if (_cur.Trash)
            {
                if (Pad.Down(Pad.Btn.A)) TrashDrag();
                return;
            }
            if (_cur.Button)
            {
                if (Pad.Down(Pad.Btn.A) && _cur.Ih && _cur.Ih.m_onLeftClick != null) _cur.Ih.m_onLeftClick(_cur.Ih);
                else if (Pad.Down(Pad.Btn.X) && _cur.Ih && _cur.Ih.m_onRightClick != null) _cur.Ih.m_onRightClick(_cur.Ih);
                return;
            }
            InventoryGrid grid = _cur.Grid;
            Vector2i pos = new Vector2i(_cur.Cell.X, _cur.Cell.Y);
            Inventory inv = grid.GetInventory();
            ItemDrop.ItemData item = inv != null ? inv.GetItemAt(pos.x, pos.y) : null;
            // A alone selects. With LT it splits, and with RT it drops. LT takes precedence when
            // both are held.
            if (Pad.Down(Pad.Btn.A))
                grid.m_onSelected?.Invoke(grid, item, pos,
                    lt ? InventoryGrid.Modifier.Split : rt ? InventoryGrid.Modifier.Drop : InventoryGrid.Modifier.Select);
            else if (Pad.Down(Pad.Btn.X))
            {
                // X with LT moves the item. X without LT acts as a right click.
                if (lt) grid.m_onSelected?.Invoke(grid, item, pos, InventoryGrid.Modifier.Move);
                else grid.m_onRightClick?.Invoke(grid, item, pos);
            }
            else if (Pad.Down(Pad.Btn.LS) && inv != null) { Slots.ToggleLock(inv, pos.x, pos.y); Click.Play(); }
            else if (Pad.Down(Pad.Btn.RS)) Sort(_cur.Owner);
            else if (lt && Pad.Down(Pad.Btn.Y)) { Pad.Eat(Pad.Btn.Y); ZInput.ResetButtonStatus("JoyInventory"); TrashHovered(); }
            else
            {
                // LT with LB/RB runs the side panel's tools
                ContainerView sub = Chest != null && Chest.Shown && Chest.Tools ? (ContainerView)Chest
                    : (Backpack != null && Backpack.Shown && Backpack.Tools ? Backpack : null);
                // The game's tab input is cleared as well, so LB and RB here don't also switch
                // tabs.
                if (lt && sub != null && Pad.Down(Pad.Btn.LB)) { ZInput.ResetButtonStatus("JoyTabLeft"); sub.PadRun(0); }
                else if (lt && sub != null && Pad.Down(Pad.Btn.RB)) { ZInput.ResetButtonStatus("JoyTabRight"); sub.PadRun(2); }
            }
        }

        // the view's own order options: name, weight, category
        private static readonly string[] SortNames = new string[3];
        private static int _sortMode = -1;
        private static float _sortAt = -10f;

        // sorts the view showing the focused cell, else the player's; pressing
        // again within a moment steps to the next order
        private static void Sort(ContainerView owner)
        {
            float t = Time.unscaledTime;
            // A press within 2.5 seconds of the last one steps the order 0, 1, 2 and wraps to 0. A
            // later press starts again at 0.
            _sortMode = t - _sortAt < 2.5f ? (_sortMode + 1) % 3 : 0;
            _sortAt = t;
            if (owner != null) owner.PadSort(_sortMode);
            else View.PadSort(_sortMode);
            // The names are re-read on every sort, so a language change shows up.
            SortNames[0] = Loc.SortName; SortNames[1] = Loc.SortWeight; SortNames[2] = Loc.SortCategory;
            Player p = Player.m_localPlayer;
            if (p) p.Message(MessageHud.MessageType.TopLeft, string.Format(Loc.PadSorted, SortNames[_sortMode]), 0, null);
        }
    }
}
