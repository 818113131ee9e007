/*
 * Keeps a multi-item selection across inventory grids and animates and drops it as one group. A
 * Ctrl press followed by a mouse drag paints a box of cells into the selection. Each selected item
 * gets a frame in its cell and a ghost icon that collapses toward the pointer while the group is
 * dragged. Intercept is called from grid clicks and defers a Ctrl press with an item to Tick,
 * which either starts painting or replays the click through InventoryGuiPatches.SelectedItem with
 * _replay set so Intercept ignores it. Tick must run every frame after Init: it advances flights,
 * runs the press and paint steps, prunes items that left their inventory and places frames,
 * ghosts, stack and badge. Drops go through DropTo, DropOutside or RequestTrash, each ending with
 * Clear.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Patches;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// <summary>
    /// All state is static, so there is exactly one selection and one overlay layer at a time; Init
    /// replaces the layer and Unload drops it.
    /// </summary>
    public static class Selection
    {
        /// <summary>
        /// Side length, in layer units, of the backdrop drawn behind the ghosts at the pointer.
        /// </summary>
        private const float StackSize = 56f;
        /// <summary>
        /// Seconds a flight lasts; TickFlights adds dt / FlightTime to T each frame, so at 60 fps a
        /// flight ends after about 16 frames.
        /// </summary>
        private const float FlightTime = 0.26f;

        /// <summary>
        /// A Ctrl press on an item held this long without release becomes a paint; a release before
        /// it replays the press as a normal Move click.
        /// </summary>
        private const float HoldTime = 0.22f;

        /// <summary>
        /// When set, replaces the real pointer position read in Tick.
        /// </summary>
        public static Vector2? TestPointer;

        /// <summary>
        /// When set, replaces the mouse button 0 state read by TickPending and the paint step in
        /// Tick.
        /// </summary>
        public static bool? TestHeld;

        /// <summary>
        /// When set, replaces the Ctrl key state used by Intercept.
        /// </summary>
        public static bool? TestCtrl;

        /// <summary>
        /// When true, TickPending still counts a replay in Replayed but returns before invoking the
        /// click.
        /// </summary>
        public static bool TestSkipReplay;

        /// <summary>
        /// Counts deferred presses that reached the replay step in TickPending.
        /// </summary>
        public static int Replayed;

        /// <summary>
        /// True only while this class invokes SelectedItem itself; Intercept then returns false so
        /// the re-entrant click runs unchanged instead of being captured again.
        /// </summary>
        private static bool _replay;

        /// <summary>
        /// Set when Intercept defers a Ctrl press on an item; cleared by TickPending, Clear or a
        /// closed inventory.
        /// </summary>
        private static bool _pending;

        private static InventoryGui _pGui;

        private static InventoryGrid _pGrid;

        private static ItemDrop.ItemData _pItem;

        private static Vector2i _pPos;

        /// <summary>
        /// Unscaled time of the deferred press, compared with HoldTime.
        /// </summary>
        private static float _pAt;

        /// <summary>
        /// Overlay that holds the stack, badge and ghosts; while it is null, Tick does nothing.
        /// </summary>
        private static RectTransform _layer;

        private static Badge _badge;

        private static RectTransform _stack;

        private static Sprite _stackSprite;

        private static Sprite _frame;

        private static Sprite _hole;

        /// <summary>
        /// Inventory in which the current paint started; SkinFor of it decides which grid CellUnder
        /// and Rebuild search.
        /// </summary>
        private static Inventory _anchorInv;

        /// <summary>
        /// Item under the press that started painting, or null for a press on an empty cell;
        /// EndPaint toggles it when the pointer never moved.
        /// </summary>
        private static ItemDrop.ItemData _pressItem;

        private static int _ax;

        private static int _ay;

        /// <summary>
        /// True from PressAt until the mouse button is seen released in Tick.
        /// </summary>
        private static bool _painting;

        /// <summary>
        /// Set once the pointer reaches a cell other than the anchor; after that every new cell
        /// rebuilds the selection, even a return to the anchor.
        /// </summary>
        private static bool _moved;

        /// <summary>
        /// Last cell the pointer was seen over while painting; int.MinValue means none yet, so the
        /// first cell always counts as a change.
        /// </summary>
        private static int _lx = int.MinValue;

        private static int _ly = int.MinValue;

        /// <summary>
        /// Ghosts detached from their entries, animated by TickFlights and destroyed when done.
        /// </summary>
        private static readonly List<Flight> Flights = new List<Flight>(16);

        /// <summary>
        /// The current selection in insertion order; Tick ranks the non-carrier entries in this
        /// order.
        /// </summary>
        private static readonly List<Entry> Items = new List<Entry>(32);

        /// <summary>
        /// Snapshot of the selection at the press; Rebuild starts from it, so painting only adds,
        /// and shrinking the box drops only painted entries.
        /// </summary>
        private static readonly List<Entry> Base = new List<Entry>(32);

        /// <summary>
        /// Scratch list in Rebuild so entries kept across a rebuild reuse their existing frame and
        /// ghost.
        /// </summary>
        private static readonly List<Entry> Old = new List<Entry>(32);

        /// <summary>
        /// Collapse factor from 0 (icons in their cells) to 1 (icons at the pointer), eased each
        /// frame toward 1 while Group holds.
        /// </summary>
        private static float _c;

        /// <summary>
        /// Item leading the group drag; Group needs it to be non-null.
        /// </summary>
        private static ItemDrop.ItemData _carrier;

        /// <summary>
        /// Items sorted by row then column by Sorted; every drop path reads this list.
        /// </summary>
        private static readonly List<Entry> Order = new List<Entry>(32);

        /// <summary>
        /// Target cell for each Order index during Rearrange, with (-1, -1) for none; its length
        /// caps same-inventory rearranges at 512 items through AllIn.
        /// </summary>
        private static readonly Vector2i[] Targets = new Vector2i[512];

        /// <summary>
        /// Scratch list of items passed to Transfer.Carry per source inventory in DropRemote.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Batch = new List<ItemDrop.ItemData>(32);

        /// <summary>
        /// Dark fill drawn over each selected cell; Place scales its alpha with the collapse.
        /// </summary>
        private static readonly Color HoleColor =
            new Color(0.05f, 0.04f, 0.03f, 1f);

        /// <summary>
        /// Style of the backdrop sprite behind the collapsed ghosts.
        /// </summary>
        private static readonly BoxStyle StackStyle = new BoxStyle(
            8f,
            Core.Palette.Rgba(38, 30, 22, 0.94f),
            Core.Palette.Rgba(232, 200, 128, 0.95f),
            2f);

        /// <summary>
        /// White fill tinted at runtime with HoleColor.
        /// </summary>
        private static readonly BoxStyle HoleStyle = new BoxStyle(
            7f,
            Color.white,
            Core.Palette.Clear,
            0f);

        /// <summary>
        /// Translucent ring drawn on top of each selected cell.
        /// </summary>
        private static readonly BoxStyle FrameStyle = new BoxStyle(
            7f,
            Core.Palette.Rgba(217, 183, 109, 0.16f),
            Core.Palette.Rgba(232, 200, 128, 0.95f),
            2f);

        /// <summary>
        /// Set by EndPaint after a moved paint; consumed by Tick once painting has ended.
        /// </summary>
        private static bool _gather;

        /// <summary>
        /// Frame in which GatherAtCursor set the carrier; Tick keeps the carrier through that frame
        /// even though the game's drag item may not yet match it.
        /// </summary>
        private static int _gatherFrame = -1;

        /// <summary>
        /// Turns a finished drag-paint into a group drag by replaying a Select click on one entry.
        /// The pressed item is used if it is still selected, otherwise the first entry. Its grid is
        /// chosen by matching the entry's inventory against the player and container grids; when
        /// neither matches, nothing happens. _replay is reset in finally, so an exception from the
        /// invoked click cannot leave Intercept disabled.
        /// </summary>
        private static void GatherAtCursor()
        {
            InventoryGui gui = InventoryGui.instance;

            if (!gui || Items.Count < 2)
            {
                return;
            }

            Entry carrier = _pressItem != null ? Find(_pressItem) : null;

            if (carrier == null)
            {
                carrier = Items[0];
            }

            InventoryGrid grid = null;

            if (gui.m_playerGrid && gui.m_playerGrid.GetInventory() == carrier.Inv)
            {
                grid = gui.m_playerGrid;
            }
            else if (gui.ContainerGrid && gui.ContainerGrid.GetInventory() == carrier.Inv)
            {
                grid = gui.ContainerGrid;
            }

            if (!grid)
            {
                return;
            }

            _carrier = carrier.Item;
            // Recorded so the carrier check later in the same Tick does not clear _carrier before
            // the game reports the new drag item.
            _gatherFrame = Time.frameCount;
            _replay = true;
            try
            {
                InventoryGuiPatches.SelectedItem.Invoke(gui, grid, carrier.Item, carrier.Item.m_gridPos, InventoryGrid.Modifier.Select);
            }
            finally
            {
                _replay = false;
            }
        }

        public static bool Any => Items.Count > 0;

        public static int Count => Items.Count;

        /// <summary>
        /// A single selected item never counts as a group, so it does not collapse, show the badge
        /// or hide the drag object.
        /// </summary>
        public static bool Group => _carrier != null && Items.Count >= 2;

        /// <summary>
        /// Clear and KillFlights run first so entries and flights tied to an earlier layer are
        /// destroyed; the sprites are reset to null so Tick builds them again.
        /// </summary>
        public static void Init(Transform parent)
        {
            Clear();
            KillFlights();
            _frame = null;
            _hole = null;
            _layer = Components.Ui.Stretch(parent, "LanlaNia_Select", 0);
            Canvas overlay = _layer.gameObject.AddComponent<Canvas>();
            // overrideSorting makes the layer draw by its own sortingOrder instead of its parent
            // canvas order.
            overlay.overrideSorting = true;
            overlay.sortingOrder = 28000;
            _stack = Components.Ui.Node(_layer, "stack");
            _stack.anchorMin = _stack.anchorMax = _stack.pivot = new Vector2(0.5f, 0.5f);
            _stack.sizeDelta = new Vector2(StackSize, StackSize);
            Components.Ui.Img(_stack, null, Core.Palette.Clear).raycastTarget = false;
            // Stack and badge stay hidden until the collapse passes the badge threshold in Tick.
            _stack.gameObject.SetActive(false);
            _badge = new Badge(_layer, "count", Styles.BadgeAmber, TextStyles.BadgeLight);
            _badge.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys selection visuals and flights and drops every UI reference; Tick stays inert
        /// until Init runs again.
        /// </summary>
        public static void Unload()
        {
            Clear();
            KillFlights();
            _layer = null;
            _badge = null;
            _stack = null;
            _stackSprite = null;
            _frame = null;
            _hole = null;
        }

        private static bool Ctrl =>
            TestCtrl ?? (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl));

        /// <summary>
        /// An item can be selected unless its cell is LockedIn, and for the player inventory also
        /// unless the cell is Guarded; Blocked applies the same rule to an arbitrary cell.
        /// </summary>
        private static bool Allowed(Inventory inv, ItemDrop.ItemData it)
        {
            Vector2i p = it.m_gridPos;
            return !Slots.LockedIn(inv, p.x, p.y) && (!Slots.IsPlayer(inv) || !Slots.Guarded(inv, p.x, p.y));
        }

        /// <summary>
        /// Linear search by reference; returns null for a null item or one not selected.
        /// </summary>
        private static Entry Find(ItemDrop.ItemData item)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Item == item)
                {
                    return Items[i];
                }
            }

            return null;
        }

        public static bool Contains(ItemDrop.ItemData item) => item != null && Find(item) != null;

        /// <summary>
        /// Returning true consumes the click. With the feature off, no grid or a replay in
        /// progress, nothing is captured. Outside a drag, Ctrl with Move starts a paint at once on
        /// an empty cell, or defers on an item so TickPending can tell a hold from a click.
        /// Otherwise a Select on a selected item of a group of two or more makes it the carrier and
        /// lets the click start the drag; any other Select clears the selection, and Split leaves
        /// it. During a drag only a Select by a group becomes a group drop.
        /// </summary>
        public static bool Intercept(
            InventoryGui gui,
            InventoryGrid grid,
            ItemDrop.ItemData item,
            Vector2i pos,
            InventoryGrid.Modifier mod,
            bool dragging)
        {
            if (!Plugin.ShiftSelect.Value || !grid || _replay)
            {
                return false;
            }

            if (!dragging)
            {
                if (mod == InventoryGrid.Modifier.Move && Ctrl)
                {
                    if (item == null)
                    {
                        PressAt(grid.GetInventory(), null, pos);
                    }
                    else
                    {
                        // The press arguments are kept so the click can be replayed unchanged if
                        // the button is released early.
                        _pending = true;
                        _pGui = gui;
                        _pGrid = grid;
                        _pItem = item;
                        _pPos = pos;
                        _pAt = Time.unscaledTime;
                    }

                    return true;
                }

                if (Items.Count > 0 && mod != InventoryGrid.Modifier.Split)
                {
                    if (item != null && Items.Count >= 2 && Find(item) != null && mod == InventoryGrid.Modifier.Select)
                    {
                        _carrier = item;
                    }
                    else if (mod == InventoryGrid.Modifier.Select)
                    {
                        // A plain click elsewhere ends the selection, and the click still runs
                        // normally because false is returned.
                        Clear();
                    }
                }

                return false;
            }

            // DropTo clears the selection whatever happens and returns DropCore's result, which is
            // true on each of its paths.
            return Group && mod == InventoryGrid.Modifier.Select && DropTo(gui, grid.GetInventory(), pos.x, pos.y);
        }

        /// <summary>
        /// Starts painting at pos in inv. Base snapshots the current Items so the paint adds to the
        /// existing selection, and _lx/_ly are reset so the first cell seen always triggers a
        /// check.
        /// </summary>
        public static void PressAt(Inventory inv, ItemDrop.ItemData item, Vector2i pos)
        {
            if (inv == null)
            {
                return;
            }

            _anchorInv = inv;
            _pressItem = item;
            _ax = pos.x;
            _ay = pos.y;
            _lx = int.MinValue;
            _ly = int.MinValue;
            _moved = false;
            _painting = true;
            Base.Clear();
            Base.AddRange(Items);
        }

        /// <summary>
        /// Resolves a deferred Ctrl press. Moving to another cell or holding for HoldTime starts a
        /// paint; a move also sets _moved so EndPaint will not toggle the pressed item. While the
        /// button is still down and neither has happened, it waits. On an early release it replays
        /// the Move click with the original arguments, but only if the item is still in the grid's
        /// inventory. Example: a press at 0.00 s released at 0.15 s is replayed; one still held at
        /// 0.22 s becomes a paint.
        /// </summary>
        private static void TickPending(Vector2 ptr)
        {
            CellUnder(ptr, out int cx, out int cy);
            // A pointer that is over no cell does not count as movement.
            bool moved = cx != int.MinValue && (cx != _pPos.x || cy != _pPos.y);
            if (moved || Time.unscaledTime - _pAt >= HoldTime)
            {
                _pending = false;
                PressAt(_pGrid ? _pGrid.GetInventory() : null, _pItem, _pPos);
                if (moved)
                {
                    _moved = true;
                }

                return;
            }

            if (TestHeld ?? ZInput.GetMouseButton(0))
            {
                return;
            }

            _pending = false;
            if (!_pGrid || !_pGui || _pGrid.GetInventory() == null || !_pGrid.GetInventory().ContainsItem(_pItem))
            {
                return;
            }

            Replayed++;
            if (TestSkipReplay)
            {
                return;
            }

            _replay = true;
            try
            {
                InventoryGuiPatches.SelectedItem.Invoke(_pGui, _pGrid, _pItem, _pPos, InventoryGrid.Modifier.Move);
            }
            finally
            {
                _replay = false;
            }
        }

        /// <summary>
        /// Recomputes Items as Base plus every allowed item whose cell centre lies in the screen
        /// box spanned by the anchor and current cell centres, padded by 3 units per side. Example:
        /// centres (100,100) and (160,40) give a box from (97,37) to (163,103). Entries found in
        /// Old keep their visuals; those left out are killed. If either centre cannot be found, the
        /// selection stays as it was.
        /// </summary>
        private static void Rebuild(int x, int y)
        {
            GridSkin skin = SkinFor(_anchorInv);

            if (skin == null || !CellPos(_anchorInv, _ax, _ay, out Vector3 a, out _) || !CellPos(_anchorInv, x, y, out Vector3 b, out _))
            {
                return;
            }

            Vector2 min = Vector2.Min(a, b) - Vector2.one * 3f;

            Vector2 max = Vector2.Max(a, b) + Vector2.one * 3f;
            Old.Clear();
            Old.AddRange(Items);
            Items.Clear();
            Items.AddRange(Base);
            var cells = skin.Cells;
            for (int c = 0; c < cells.Count; c++)
            {
                GridSkin.Cellv cell = cells[c];

                if (!cell.El || cell.Slot == null || !cell.El.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform rt = (RectTransform)cell.El.transform;
                Vector2 pos = (Vector2)rt.TransformPoint(rt.rect.center);

                if (pos.x < min.x || pos.x > max.x || pos.y < min.y || pos.y > max.y)
                {
                    continue;
                }

                ItemDrop.ItemData item = _anchorInv.GetItemAt(cell.X, cell.Y);

                // Find checks Items, which already holds Base, so an item is never added twice.
                if (item == null || !Allowed(_anchorInv, item) || Find(item) != null)
                {
                    continue;
                }

                Entry e = null;
                for (int i = 0; i < Old.Count; i++)
                {
                    if (Old[i].Item == item)
                    {
                        e = Old[i];
                        break;
                    }
                }

                Items.Add(e ?? new Entry { Inv = _anchorInv, Item = item });
            }

            // Entries painted earlier but now outside the box lose their frame and ghost.
            for (int r = 0; r < Old.Count; r++)
            {
                if (!Items.Contains(Old[r]))
                {
                    Kill(Old[r]);
                }
            }

            Old.Clear();
        }

        /// <summary>
        /// Runs when the button is released during a paint. A moved paint of two or more items may
        /// queue a gather. A press without movement on an item toggles it: a selected item is
        /// removed, an unselected one is added if Allowed. A press on an empty cell, or on an item
        /// that has left the inventory, changes nothing here.
        /// </summary>
        private static void EndPaint()
        {
            _painting = false;

            if (_moved && Plugin.SelectGather.Value && Items.Count >= 2)
            {
                _gather = true;
            }

            if (_moved || _pressItem == null || _anchorInv == null || !_anchorInv.ContainsItem(_pressItem))
            {
                return;
            }

            Entry existing = Find(_pressItem);

            if (existing != null)
            {
                Items.Remove(existing);
                Kill(existing);
            }
            else if (Allowed(_anchorInv, _pressItem))
            {
                Items.Add(new Entry { Inv = _anchorInv, Item = _pressItem });
            }
        }

        /// <summary>
        /// The player inventory maps to View's skin, the local player's backpack to Backpack's
        /// skin, and any other inventory to Chest's skin; the result is null when that view is
        /// null.
        /// </summary>
        private static GridSkin SkinFor(Inventory inv)
        {
            if (Slots.IsPlayer(inv))
            {
                return InventoryGuiPatches.View?.CellSkin;
            }

            Player player = Player.m_localPlayer;
            Inventory back = player ? Mods.Backpacks.Inventory(player) : null;
            if (back != null && inv == back)
            {
                return InventoryGuiPatches.Backpack?.CellSkin;
            }

            return InventoryGuiPatches.Chest?.CellSkin;
        }

        /// <summary>
        /// Finds the active, slotted cell element at the item's current grid position, so the
        /// result follows the item when it moves; null when none is shown.
        /// </summary>
        private static RectTransform CellOf(Entry e)
        {
            GridSkin skin = SkinFor(e.Inv);

            if (skin == null)
            {
                return null;
            }

            Vector2i pos = e.Item.m_gridPos;
            var cells = skin.Cells;
            for (int i = 0; i < cells.Count; i++)
            {
                GridSkin.Cellv c = cells[i];
                if (c.X == pos.x && c.Y == pos.y && c.El && c.Slot != null && c.El.gameObject.activeInHierarchy)
                {
                    return (RectTransform)c.El.transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports the first active, slotted cell of the anchor inventory's skin containing the
        /// screen point, or int.MinValue for both coordinates when there is none.
        /// </summary>
        private static void CellUnder(Vector2 ptr, out int x, out int y)
        {
            x = int.MinValue;
            y = int.MinValue;
            GridSkin skin = SkinFor(_anchorInv);

            if (skin == null)
            {
                return;
            }

            var cells = skin.Cells;
            for (int i = 0; i < cells.Count; i++)
            {
                GridSkin.Cellv c = cells[i];
                if (c.El && c.Slot != null && c.El.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)c.El.transform, ptr))
                {
                    x = c.X;
                    y = c.Y;
                    return;
                }
            }
        }

        /// <summary>
        /// Destroys an entry's frame and ghost but keeps the entry; a ghost already handed to Fly
        /// is null here, so its flight is unaffected.
        /// </summary>
        private static void Kill(Entry e)
        {
            if (e.Frame)
            {
                UnityEngine.Object.Destroy(e.Frame.gameObject);
            }

            if (e.Ghost)
            {
                UnityEngine.Object.Destroy(e.Ghost.gameObject);
            }

            e.Frame = null;
            e.Ghost = null;
        }

        /// <summary>
        /// Resets the selection, paint, press and carrier state and the collapse. Flights are left
        /// running so ghosts already animating finish. The badge check lets this run before Init.
        /// </summary>
        public static void Clear()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Kill(Items[i]);
            }

            Items.Clear();
            Base.Clear();
            _painting = false;
            _pending = false;
            _carrier = null;
            _c = 0f;
            if (_badge != null && _badge.Root)
            {
                _badge.Root.gameObject.SetActive(false);
                _stack.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Per-frame driver. A closed inventory or a disabled feature clears everything and stops
        /// flights. Otherwise the order matters: flights advance, a pending press resolves, the
        /// paint updates or ends, a queued gather runs, the carrier is checked, gone items are
        /// pruned, then the collapse is eased and the visuals placed.
        /// </summary>
        public static void Tick(bool open, ItemDrop.ItemData dragItem, GameObject dragGo)
        {
            if (_layer == null)
            {
                return;
            }

            if (!open || !Plugin.Active || !Plugin.ShiftSelect.Value)
            {
                _pending = false;
                _gather = false;

                if (Items.Count > 0 || _painting)
                {
                    Clear();
                }

                if (Flights.Count > 0)
                {
                    KillFlights();
                }

                return;
            }

            Vector2 ptr = TestPointer ?? (Vector2)ZInput.pointerPosition;
            // dt is capped at 0.05 s so a long frame cannot make the ease or the flights jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            TickFlights(dt);

            if (_pending)
            {
                TickPending(ptr);
            }

            if (_painting)
            {
                if (!(TestHeld ?? ZInput.GetMouseButton(0)))
                {
                    EndPaint();
                }
                else
                {
                    CellUnder(ptr, out int cx, out int cy);
                    if (cx != int.MinValue && (cx != _lx || cy != _ly))
                    {
                        _lx = cx;
                        _ly = cy;

                        if (cx != _ax || cy != _ay || _moved)
                        {
                            _moved = true;
                            Rebuild(cx, cy);
                        }
                    }
                }
            }

            // The gather waits until painting has ended and runs only when no drag object exists.
            if (_gather && !_painting)
            {
                _gather = false;
                if (!dragGo)
                {
                    GatherAtCursor();
                }
            }

            // The carrier is dropped once the game's dragged item is another one, except in the
            // frame GatherAtCursor set it.
            if (_carrier != null && _gatherFrame != Time.frameCount && dragItem != _carrier)
            {
                _carrier = null;
            }

            // Iterates backwards so RemoveAt does not skip entries; this covers items moved away,
            // dropped or destroyed outside this class.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                Entry e = Items[i];

                if (e.Inv == null || !e.Inv.ContainsItem(e.Item))
                {
                    Kill(e);
                    Items.RemoveAt(i);
                }
            }

            if (Items.Count == 0)
            {
                // Only touches the badge and stack when something is still showing, so an empty
                // selection costs nothing per frame.
                if (_c != 0f || _badge.Root.gameObject.activeSelf)
                {
                    _c = 0f;
                    _badge.Root.gameObject.SetActive(false);
                    _stack.gameObject.SetActive(false);
                }

                return;
            }

            float target = Group ? 1f : 0f;
            // Exponential ease whose fraction per frame is 1 - exp(-dt * rate), with rate 12 when
            // growing and 8 when shrinking. Example: dt 0.0167 and rate 12 give 0.181, so _c goes
            // from 0 to about 0.18 in the first frame.
            _c += (target - _c) * (1f - Mathf.Exp(-dt * (target > _c ? 12f : 8f)));

            // Snaps the last 0.003 so _c reaches exactly 0 or 1 and the zero-collapse check in
            // Place can hide the ghosts.
            if (Mathf.Abs(target - _c) < 0.003f)
            {
                _c = target;
            }

            // Smoothstep of _c; for example _c 0.25 gives k 0.156 and _c 0.5 gives k 0.5.
            float k = _c * _c * (3f - 2f * _c);

            // Sprites are built once, the first time Tick has entries after Init.
            if (_frame == null)
            {
                _frame = Skin.Box(64, 64, FrameStyle);
                _hole = Skin.Box(64, 64, HoleStyle);
                _stackSprite = Skin.Box(64, 64, StackStyle);
                _stack.GetComponent<Image>().sprite = _stackSprite;
                _stack.GetComponent<Image>().color = Color.white;
            }

            float layerScale = _layer.lossyScale.x;
            // The carrier gets rank 0 and the other entries ranks 1, 2, 3 and so on in Items
            // order.
            Entry carrier = Group ? Find(_carrier) : null;

            int rank = 1;
            for (int i = 0; i < Items.Count; i++)
            {
                Entry e = Items[i];
                int r = Items[i] == carrier ? 0 : rank++;
                Place(e, r, k, ptr, layerScale);
            }

            // k 0.35 corresponds to _c of about 0.4, so the badge and stack appear partway through
            // the collapse.
            bool showBadge = k > 0.35f;

            if (_badge.Root.gameObject.activeSelf != showBadge)
            {
                _badge.Root.gameObject.SetActive(showBadge);
                _stack.gameObject.SetActive(showBadge);
            }

            // While a group is dragged, the game's own drag object is made invisible by setting
            // its CanvasGroup alpha to 0, so only the ghosts show.
            if (Group && dragGo)
            {
                CanvasGroup cg = dragGo.GetComponent<CanvasGroup>() ?? dragGo.AddComponent<CanvasGroup>();
                if (cg.alpha != 0f)
                {
                    cg.alpha = 0f;
                }
            }

            if (showBadge)
            {
                _badge.Set(Items.Count);
                // The badge offset is scaled by the layer scale, so it keeps the same distance
                // from the pointer on any canvas scale.
                _badge.Root.position = new Vector3(ptr.x + 26f * layerScale, ptr.y - 30f * layerScale, 0f);
                _stack.position = new Vector3(ptr.x, ptr.y, 0f);
            }
        }

        /// <summary>
        /// Updates one entry's visuals for collapse k. The frame (a hole fill and a ring) lives
        /// inside the item's cell and is reparented when the cell changes; without a cell both
        /// frame and ghost are hidden. The ghost lives on the overlay layer and is interpolated
        /// from the cell centre toward the pointer.
        /// </summary>
        private static void Place(Entry e, int rank, float k, Vector2 ptr, float layerScale)
        {
            RectTransform cell = CellOf(e);

            if (cell != e.Cell)
            {
                e.Cell = cell;
                if (e.Frame)
                {
                    if (cell)
                    {
                        e.Frame.transform.SetParent(cell, false);
                    }
                    else
                    {
                        e.Frame.gameObject.SetActive(false);
                    }
                }
            }

            if (!cell)
            {
                if (e.Ghost && e.Ghost.gameObject.activeSelf)
                {
                    e.Ghost.gameObject.SetActive(false);
                }

                return;
            }

            if (!e.Frame)
            {
                e.Frame = Components.Ui.Stretch(cell, "sel");
                Image hole = Components.Ui.Img(Components.Ui.Stretch(e.Frame, "hole"), _hole, Core.Palette.Clear);
                hole.raycastTarget = false;
                e.Hole = hole;
                e.HoleA = -1f;
                Components.Ui.Img(Components.Ui.Stretch(e.Frame, "ring"), _frame, Color.white).raycastTarget = false;
            }
            else if (!e.Frame.gameObject.activeSelf)
            {
                e.Frame.gameObject.SetActive(true);
            }

            if (e.Frame.transform.parent != cell)
            {
                e.Frame.transform.SetParent(cell, false);
                e.Frame.offsetMin = Vector2.zero;
                e.Frame.offsetMax = Vector2.zero;
            }

            // Hole alpha is k * 0.92 rounded to steps of 0.02 and written only on change; k 0.37
            // gives 0.3404, stored as 0.34.
            float a = Mathf.Round(k * 0.92f * 50f) / 50f;
            if (a != e.HoleA)
            {
                e.HoleA = a;
                e.Hole.color = new Color(HoleColor.r, HoleColor.g, HoleColor.b, a);
            }

            // With no collapse, only the frame shows.
            if (k <= 0.001f)
            {
                if (e.Ghost && e.Ghost.gameObject.activeSelf)
                {
                    e.Ghost.gameObject.SetActive(false);
                }

                return;
            }

            // Ghosts are created lazily. The carrier goes to the top with the badge above it;
            // others go right after the stack, so they draw over the backdrop and under the
            // carrier.
            if (!e.Ghost)
            {
                e.Ghost = Components.Ui.Node(_layer, "g");
                e.Ghost.anchorMin = e.Ghost.anchorMax = e.Ghost.pivot = new Vector2(0.5f, 0.5f);
                var img = Components.Ui.Img(e.Ghost, e.Item.GetIcon(), Color.white);
                img.raycastTarget = false;
                img.preserveAspect = true;
                e.GhostImg = img;
                if (rank == 0)
                {
                    e.Ghost.SetAsLastSibling();
                    _badge.Root.SetAsLastSibling();
                }
                else
                {
                    e.Ghost.SetSiblingIndex(_stack.GetSiblingIndex() + 1);
                }
            }
            else if (!e.Ghost.gameObject.activeSelf)
            {
                e.Ghost.gameObject.SetActive(true);
            }

            // Rank 1 sits up-left and rank 2 up-right of the pointer; rank 0 and ranks 3 and up
            // are centred on it.
            Vector2 off = rank == 0 ? Vector2.zero : rank == 1 ? new Vector2(-9f, 9f) : rank == 2 ? new Vector2(9f, 9f) : Vector2.zero;
            Vector3 hand = new Vector3(
                ptr.x + off.x * layerScale,
                ptr.y + off.y * layerScale,
                0f);

            e.Ghost.position = Vector3.Lerp(
                cell.TransformPoint(cell.rect.center),
                hand,
                k);

            // cellScale converts the cell's scale into layer units, so the ghost starts at the
            // 38-unit icon size and ends at 40 for the carrier or 28 for others.
            float cellScale = cell.lossyScale.x / layerScale;
            float size = Mathf.Lerp(38f, rank == 0 ? 40f : 28f, k) * cellScale;
            e.Ghost.sizeDelta = new Vector2(size, size);
            // The carrier stays opaque, ranks 1 and 2 fade to 0.7, and ranks 3 and up fade to 0,
            // so at full collapse at most three icons are visible.
            float alpha = rank == 0 ? 1f : rank <= 2 ? Mathf.Lerp(1f, 0.7f, k) : 1f - k;

            if (e.GhostImg.color.a != alpha)
            {
                e.GhostImg.color = new Color(1f, 1f, 1f, alpha);
            }
        }

        /// <summary>
        /// Fills Order with Items sorted by row, then column; for example (2,0), (0,1), (1,0)
        /// becomes (1,0), (2,0), (0,1).
        /// </summary>
        private static void Sorted()
        {
            Order.Clear();
            Order.AddRange(Items);
            Order.Sort(
                (a, b) => a.Item.m_gridPos.y != b.Item.m_gridPos.y
                    ? a.Item.m_gridPos.y.CompareTo(b.Item.m_gridPos.y)
                    : a.Item.m_gridPos.x.CompareTo(b.Item.m_gridPos.x));
        }

        /// <summary>
        /// Adds an item from outside the paint flow, skipping nulls, duplicates and items Allowed
        /// rejects.
        /// </summary>
        public static void Add(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv != null && item != null && Find(item) == null && Allowed(inv, item))
            {
                Items.Add(new Entry { Inv = inv, Item = item });
            }
        }

        public static void SetCarrier(ItemDrop.ItemData item) => _carrier = item;

        public static float Collapse => _c;

        public static int FlightCount => Flights.Count;

        /// <summary>
        /// Number of entries whose frame is active in the hierarchy.
        /// </summary>
        public static int Framed
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Frame && Items[i].Frame.gameObject.activeInHierarchy)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// Largest distance from ptr to any active ghost; at full collapse ranks 0 and 3+ sit at 0
        /// and ranks 1 and 2 at about 12.7 times the layer scale.
        /// </summary>
        public static float GhostSpread(Vector2 ptr)
        {
            float max = 0f;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Ghost && Items[i].Ghost.gameObject.activeInHierarchy)
                {
                    max = Mathf.Max(max, ((Vector2)Items[i].Ghost.position - ptr).magnitude);
                }
            }

            return max;
        }

        public static bool DropTo(InventoryGui gui, Inventory to, int ax = 0, int ay = 0)
        {
            bool done = DropCore(gui, to, ax, ay);
            Clear();
            return done;
        }

        private static bool Blocked(Inventory to, int x, int y) => Slots.LockedIn(to, x, y) || Slots.IsPlayer(to) && Slots.Guarded(to, x, y);

        /// <summary>
        /// Scans span cells as a ring starting at start + off, where s indexes cells counted from
        /// row minRow. A cell is taken when not blocked and either empty or holding the same name
        /// and quality with room for the whole stack. off moves past the chosen cell, so the next
        /// item continues after it. Example: width 8, minRow 1, start 10, off 0 picks s 10, row 2,
        /// column 2, and off becomes 1. Returns false after one full lap.
        /// </summary>
        private static bool TryPlace(Inventory to, ItemDrop.ItemData it, int minRow, int span, int start, ref int off, out int px, out int py)
        {
            int w = to.GetWidth();
            for (int j = 0; j < span; j++)
            {
                int s = (start + off + j) % span;
                int ry = minRow + s / w;
                int rx = s % w;
                if (Blocked(to, rx, ry))
                {
                    continue;
                }

                ItemDrop.ItemData other = to.GetItemAt(rx, ry);

                if (other != null && (other.m_shared.m_name != it.m_shared.m_name || other.m_quality != it.m_quality || other.m_stack + it.m_stack > other.m_shared.m_maxStackSize))
                {
                    continue;
                }

                off = off + j + 1;
                px = rx;
                py = ry;
                return true;
            }

            px = py = 0;
            return false;
        }

        /// <summary>
        /// Gives the screen centre of cell (x, y) and the 38-unit icon size in layer units; unlike
        /// CellOf it does not require a slot.
        /// </summary>
        private static bool CellPos(Inventory inv, int x, int y, out Vector3 pos, out float size)
        {
            pos = Vector3.zero;
            size = 0f;
            GridSkin skin = SkinFor(inv);

            if (skin == null)
            {
                return false;
            }

            var cells = skin.Cells;
            for (int i = 0; i < cells.Count; i++)
            {
                GridSkin.Cellv c = cells[i];

                if (c.X != x || c.Y != y || !c.El || !c.El.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform rt = (RectTransform)c.El.transform;
                pos = rt.TransformPoint(rt.rect.center);
                size = 38f * rt.lossyScale.x / _layer.lossyScale.x;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hands the entry's ghost to a new flight and nulls it on the entry, so Kill and Clear no
        /// longer destroy it and TickFlights owns it. With has false the ghost stays where it is
        /// and shrinks to 60 percent. A missing or hidden ghost makes no flight.
        /// </summary>
        private static void Fly(Entry e, bool has, Vector3 to, float size, float alphaTo)
        {
            if (!e.Ghost || !e.Ghost.gameObject.activeSelf)
            {
                return;
            }

            Flight f = new Flight
            {
                Ghost = e.Ghost,
                Img = e.GhostImg,
                From = e.Ghost.position,
                SizeFrom = e.Ghost.sizeDelta.x,
                AlphaFrom = e.GhostImg.color.a
            };
            f.To = has ? to : f.From;
            f.SizeTo = has ? size : f.SizeFrom * 0.6f;
            f.AlphaTo = alphaTo;
            Flights.Add(f);
            e.Ghost = null;
            e.GhostImg = null;
        }

        /// <summary>
        /// Sends the ghost back to its cell at full alpha, or shrinks and fades it in place when
        /// the cell is not shown.
        /// </summary>
        private static void FlyHome(Entry e)
        {
            RectTransform cell = CellOf(e);

            if (cell)
            {
                Fly(e, true, cell.TransformPoint(cell.rect.center), 38f * cell.lossyScale.x / _layer.lossyScale.x, 1f);
            }
            else
            {
                Fly(e, false, Vector3.zero, 0f, 0f);
            }
        }

        private static void FlyAll()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                FlyHome(Items[i]);
            }
        }

        /// <summary>
        /// Shrinks and fades every ghost in place, for drops whose destination has no cell to fly
        /// to.
        /// </summary>
        private static void VanishAll()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Fly(Items[i], false, Vector3.zero, 0f, 0f);
            }
        }

        /// <summary>
        /// Position and size follow a smoothstep of T, while alpha uses its square so fading lags
        /// the motion; at T 0.5, k is 0.5 but the alpha blend is 0.25. Flights whose ghost was
        /// destroyed elsewhere are dropped.
        /// </summary>
        private static void TickFlights(float dt)
        {
            for (int i = Flights.Count - 1; i >= 0; i--)
            {
                Flight f = Flights[i];

                if (!f.Ghost)
                {
                    Flights.RemoveAt(i);
                    continue;
                }

                f.T += dt / FlightTime;

                if (f.T >= 1f)
                {
                    UnityEngine.Object.Destroy(f.Ghost.gameObject);
                    Flights.RemoveAt(i);
                    continue;
                }

                float k = f.T * f.T * (3f - 2f * f.T);
                f.Ghost.position = Vector3.Lerp(f.From, f.To, k);
                float size = Mathf.Lerp(f.SizeFrom, f.SizeTo, k);
                f.Ghost.sizeDelta = new Vector2(size, size);
                f.Img.color = new Color(1f, 1f, 1f, Mathf.Lerp(f.AlphaFrom, f.AlphaTo, k * k));
            }
        }

        private static void KillFlights()
        {
            for (int i = 0; i < Flights.Count; i++)
            {
                if (Flights[i].Ghost)
                {
                    UnityEngine.Object.Destroy(Flights[i].Ghost.gameObject);
                }
            }

            Flights.Clear();
        }

        /// <summary>
        /// Performs a group drop and returns true on each path. With no target or no player it ends
        /// the drag and sends ghosts home. If the carrier and every entry are in the target, the
        /// items are rearranged in place. If the carrier is missing, or sits in the target while
        /// others do not, nothing moves. Otherwise the items not already in the target are moved
        /// there, through DropRemote when Mods.Muc.Remote reports the current slots as remote.
        /// </summary>
        private static bool DropCore(InventoryGui gui, Inventory to, int ax, int ay)
        {
            Player player = Player.m_localPlayer;

            if (to == null || !player)
            {
                InventoryGuiPatches.EndDrag(gui);
                FlyAll();
                return true;
            }

            Entry cf = Find(_carrier);

            if (cf != null && cf.Inv == to)
            {
                Sorted();
                if (AllIn(to))
                {
                    int fm = Rearrange(to, cf, ax, ay);
                    _carrier = null;
                    InventoryGuiPatches.EndDrag(gui);
                    if (fm > 0)
                    {
                        gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
                    }

                    // The no-room message shows whenever fewer items were placed than selected.
                    if (fm < Order.Count)
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                    }

                    return true;
                }
            }

            if (cf == null || cf.Inv == to)
            {
                _carrier = null;
                InventoryGuiPatches.EndDrag(gui);
                FlyAll();
                return true;
            }

            Sorted();

            int moved = 0;
            int all = Order.Count;
            if (Mods.Muc.Remote(Slots.Current))
            {
                moved = DropRemote(player, to);
            }
            else
            {
                int width = to.GetWidth();
                int height = to.GetHeight();
                bool playerTo = Slots.IsPlayer(to);
                // For the player inventory the search is bounded by Slots.MainRows; other
                // inventories use their full height.
                int minRow = playerTo ? Slots.MainRows(to) : height;
                // On the player inventory, dropping below the first row leaves row 0 out of the
                // search; dropping on row 0 includes it.
                int rib = playerTo && ay > 0 ? 1 : 0;
                // Dropping at or below the main rows of the player inventory extends the search to
                // the full height.
                int maxRow = playerTo && ay >= minRow ? height : minRow;
                int span = (maxRow - rib) * width;
                // start is the drop cell's index within the searched area. Example: width 8,
                // height 5, main rows 4, drop at (3,2) gives rib 1, maxRow 4, span 24 and start
                // 11, which TryPlace maps back to row 2, column 3.
                int start = span > 0 ? Mathf.Clamp(ay, rib, maxRow - 1) * width + Mathf.Clamp(ax, 0, width - 1) - rib * width : 0;
                int off = 0;
                // Bypass is reset in finally, so an exception during a move cannot leave it on.
                Mods.Backpacks.Bypass(true);
                try
                {
                    for (int i = 0; i < Order.Count; i++)
                    {
                        Entry e = Order[i];
                        ItemDrop.ItemData it = e.Item;

                        // Entries already in the target, quest items and an empty search area fly
                        // home and count as not moved.
                        if (e.Inv == to || it.m_shared.m_questItem || span <= 0)
                        {
                            FlyHome(e);
                            continue;
                        }

                        if (!TryPlace(to, it, rib, span, start, ref off, out int px, out int py))
                        {
                            FlyHome(e);
                            continue;
                        }

                        // Equipped items leaving the player inventory are unequipped before the
                        // move.
                        if (it.m_equipped && Slots.IsPlayer(e.Inv))
                        {
                            player.RemoveEquipAction(it);
                            player.UnequipItem(it, false);
                        }

                        to.MoveItemToThis(e.Inv, it, it.m_stack, px, py);

                        // An item still present in its source after MoveItemToThis is treated as
                        // not moved.
                        if (e.Inv.ContainsItem(it))
                        {
                            FlyHome(e);
                            continue;
                        }

                        moved++;

                        if (CellPos(to, px, py, out Vector3 at, out float sz))
                        {
                            Fly(e, true, at, sz, 0f);
                        }
                        else
                        {
                            Fly(e, false, Vector3.zero, 0f, 0f);
                        }
                    }
                }
                finally
                {
                    Mods.Backpacks.Bypass(false);
                }

                // Slots.Changed runs for the target and for each source entry, so a source with
                // several items is reported more than once.
                Slots.Changed(to);
                for (int j = 0; j < Order.Count; j++)
                {
                    if (Order[j].Inv != to)
                    {
                        Slots.Changed(Order[j].Inv);
                    }
                }
            }

            _carrier = null;
            InventoryGuiPatches.EndDrag(gui);

            if (moved > 0)
            {
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            }

            if (moved < all)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            }

            return true;
        }

        /// <summary>
        /// True only when every sorted entry is in the target, there is at least one, and their
        /// count fits Targets.
        /// </summary>
        private static bool AllIn(Inventory to)
        {
            for (int i = 0; i < Order.Count; i++)
            {
                if (Order[i].Inv != to)
                {
                    return false;
                }
            }

            return Order.Count > 0 && Order.Count <= Targets.Length;
        }

        /// <summary>
        /// A cell is usable when not blocked and either empty or held by a selected item, which is
        /// itself about to move.
        /// </summary>
        private static bool Free(Inventory to, int x, int y)
        {
            if (Blocked(to, x, y))
            {
                return false;
            }

            ItemDrop.ItemData o = to.GetItemAt(x, y);
            return o == null || Find(o) != null;
        }

        /// <summary>
        /// Moves the whole selection within one inventory and returns the number placed. It first
        /// tries a rigid shift by the offset from the carrier to the drop cell: carrier at (1,1)
        /// dropped on (3,2) gives dx 2 and dy 1, so an item at (0,1) goes to (2,2). Every shifted
        /// cell must be inside the columns, between rows rib and maxRow, and Free. Otherwise each
        /// item is packed in sort order by a ring scan from the drop cell, as in TryPlace. Every
        /// target is chosen before any grid position is written, so selected items can trade cells.
        /// </summary>
        private static int Rearrange(Inventory to, Entry carrier, int ax, int ay)
        {
            int width = to.GetWidth();
            int height = to.GetHeight();
            bool playerTo = Slots.IsPlayer(to);
            int minRow = playerTo ? Slots.MainRows(to) : height;
            int rib = playerTo && ay > 0 ? 1 : 0;
            int maxRow = playerTo && ay >= minRow ? height : minRow;
            int dx = ax - carrier.Item.m_gridPos.x;
            int dy = ay - carrier.Item.m_gridPos.y;
            bool translate = true;
            for (int i = 0; i < Order.Count && translate; i++)
            {
                Vector2i p = Order[i].Item.m_gridPos;
                int nx = p.x + dx;
                int ny = p.y + dy;
                translate = nx >= 0 && nx < width && ny >= rib && ny < maxRow && Free(to, nx, ny);
            }

            int span = (maxRow - rib) * width;
            int start = span > 0 ? Mathf.Clamp(ay, rib, maxRow - 1) * width + Mathf.Clamp(ax, 0, width - 1) - rib * width : 0;
            int off = 0;

            int moved = 0;
            for (int i = 0; i < Order.Count; i++)
            {
                Entry e = Order[i];
                Vector2i from = e.Item.m_gridPos;
                int x = from.x + dx;
                int y = from.y + dy;

                if (!translate)
                {
                    bool placed = false;
                    for (int s = 0; s < span && !placed; s++)
                    {
                        int idx = (start + off + s) % span;
                        x = idx % width;
                        y = rib + idx / width;
                        // Taken stops two entries in the same pass from claiming one cell. Free
                        // cannot see this because grid positions are only written after every
                        // target is chosen.
                        // A cell held by another selected item is usable only once that item has
                        // been given a target of its own, since otherwise it stays where it is.
                        ItemDrop.ItemData held = to.GetItemAt(x, y);
                        int hi = held != null && held != e.Item ? Order.FindIndex(q => q.Item == held) : -1;
                        if (!Free(to, x, y) || Taken(x, y, i) || hi >= 0 && (hi > i || Targets[hi].x < 0))
                        {
                            continue;
                        }

                        off = off + s + 1;
                        placed = true;
                    }

                    // An item with no usable cell keeps its position, flies home and marks its
                    // target as none for later entries and the write pass.
                    if (!placed)
                    {
                        FlyHome(e);
                        Targets[i] = new Vector2i(-1, -1);
                        continue;
                    }
                }

                Targets[i] = new Vector2i(x, y);
            }

            for (int i = 0; i < Order.Count; i++)
            {
                Vector2i tg = Targets[i];
                if (tg.x >= 0)
                {
                    // Grid positions are written directly once every target is known, so no
                    // intermediate state with two items on one cell is seen.
                    Order[i].Item.m_gridPos = tg;
                }
            }

            for (int i = 0; i < Order.Count; i++)
            {
                Vector2i tg = Targets[i];
                if (tg.x < 0)
                {
                    continue;
                }

                moved++;
                if (CellPos(to, tg.x, tg.y, out Vector3 at, out float sz))
                {
                    // Moved ghosts fly to their new cells and fade out, since the real icons
                    // reappear there.
                    Fly(Order[i], true, at, sz, 0f);
                }
                else
                {
                    Fly(Order[i], false, Vector3.zero, 0f, 0f);
                }
            }

            Slots.Changed(to);
            return moved;
        }

        /// <summary>
        /// Checks only entries before upTo, which are the ones already given targets in this pass.
        /// </summary>
        private static bool Taken(int x, int y, int upTo)
        {
            for (int i = 0; i < upTo; i++)
            {
                if (Targets[i].x == x && Targets[i].y == y)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves items one source inventory at a time: each source is handled at its first
        /// appearance in Order and gathers all its later entries that are not quest items and that
        /// the target's CanAddItem accepts. Equipped items from the player inventory are unequipped
        /// first. The counts returned by Transfer.Carry are summed, and every ghost vanishes in
        /// place whatever the outcome.
        /// </summary>
        private static int DropRemote(Player lp, Inventory to)
        {
            int moved = 0;
            for (int i = 0; i < Order.Count; i++)
            {
                Inventory src = Order[i].Inv;

                if (src == null || src == to)
                {
                    continue;
                }

                bool first = true;
                for (int j = 0; j < i; j++)
                {
                    if (Order[j].Inv == src)
                    {
                        first = false;
                    }
                }

                if (!first)
                {
                    continue;
                }

                Batch.Clear();
                for (int j = i; j < Order.Count; j++)
                {
                    ItemDrop.ItemData d = Order[j].Item;
                    if (Order[j].Inv == src && !d.m_shared.m_questItem && to.CanAddItem(d, -1))
                    {
                        Batch.Add(d);
                    }
                }

                if (Slots.IsPlayer(src))
                {
                    for (int j = 0; j < Batch.Count; j++)
                    {
                        if (Batch[j].m_equipped)
                        {
                            lp.RemoveEquipAction(Batch[j]);
                            lp.UnequipItem(Batch[j], false);
                        }
                    }
                }

                moved += Transfer.Carry(src, to, Batch);
            }

            VanishAll();
            return moved;
        }

        /// <summary>
        /// Drops every selected item still in its inventory through player.DropItem in sorted
        /// order, unequipping equipped ones first, then ends the drag and clears the selection.
        /// Returns false without a group or a player.
        /// </summary>
        public static bool DropOutside(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;

            if (!Group || !player)
            {
                return false;
            }

            Sorted();

            for (int i = 0; i < Order.Count; i++)
            {
                Entry e = Order[i];

                if (e.Inv == null || !e.Inv.ContainsItem(e.Item))
                {
                    continue;
                }

                if (e.Item.m_equipped)
                {
                    player.RemoveEquipAction(e.Item);
                    player.UnequipItem(e.Item, false);
                }

                player.DropItem(e.Inv, e.Item, e.Item.m_stack);
            }

            _carrier = null;
            InventoryGuiPatches.EndDrag(gui);
            VanishAll();
            Clear();
            return true;
        }

        /// <summary>
        /// Needs at least two items but no carrier; passes the sorted inventory and item pairs to
        /// trash.RequestMany, then vanishes the ghosts and clears the selection.
        /// </summary>
        public static bool RequestTrash(TrashView trash)
        {
            if (Items.Count < 2 || trash == null)
            {
                return false;
            }

            Sorted();
            List<KeyValuePair<Inventory, ItemDrop.ItemData>> order =
                new List<KeyValuePair<Inventory, ItemDrop.ItemData>>(Order.Count);
            for (int i = 0; i < Order.Count; i++)
            {
                order.Add(new KeyValuePair<Inventory, ItemDrop.ItemData>(Order[i].Inv, Order[i].Item));
            }

            trash.RequestMany(order);
            VanishAll();
            Clear();
            return true;
        }

        /// <summary>
        /// One selected item with its inventory and visuals. Cell is the cell last used by Place,
        /// Frame and Hole live inside it, Ghost lives on the overlay layer, and HoleA caches the
        /// last hole alpha, with -1 forcing the first write.
        /// </summary>
        private sealed class Entry
        {
            public Inventory Inv;

            public ItemDrop.ItemData Item;

            public RectTransform Cell;

            public RectTransform Frame;

            public Image Hole;

            public RectTransform Ghost;

            public Image GhostImg;

            public float HoleA = -1f;
        }

        /// <summary>
        /// A ghost detached from its entry, animated between the From and To values as T goes from
        /// 0 to 1, then destroyed.
        /// </summary>
        private sealed class Flight
        {
            public RectTransform Ghost;

            public Image Img;

            public Vector3 From;

            public Vector3 To;

            public float SizeFrom;

            public float SizeTo;

            public float AlphaFrom;

            public float AlphaTo;

            public float T;
        }
    }
}
