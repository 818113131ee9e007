/*
 * Shows a confirmation dialog before deleting items from an inventory, or deletes them at once
 * when confirmation is switched off. It has two layouts. In single mode it shows one slot with the
 * item's name and count. In many mode it shows a pooled grid of slots with a "more" line for
 * entries that do not fit. Request and RequestMany stage the work and set _want, and the dialog's
 * button calls Confirm. Tick must run every frame: it cancels stale requests, restores the single
 * layout once the dialog is hidden, relocalizes when the language changes and keeps the switch in
 * sync with the config.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// <summary>
    /// Deletes items from an inventory: destructive, so it asks first, unless the confirmation is switched off.
    /// </summary>
    public sealed class TrashView
    {
        /// <summary>
        /// W and H are the base dialog size for the single layout. The many layout grows the height
        /// by the vertical shift of the switch row.
        /// </summary>
        private const float W = 480f, H = 270f;
        private const int   Cell = 64;
        /// <summary>
        /// Grid slot size, gap and column count. Together with MaxRows this caps the grid at 28
        /// visible slots, which matches the pool's initial capacity.
        /// </summary>
        private const int   Sc = 52, Sg = 6, Cols = 7;
        private const int   MaxRows = 4;
        private const float SwitchW = 40f, SwitchH = 22f, Gap = 12f;

        /// <summary>
        /// Harmony accessors to Humanoid's hidden hand items and its visual-equipment setup, used
        /// by Unhide.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft  = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment>      VisRef      = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly System.Action<Humanoid, VisEquipment, bool>       SetupVis    = AccessTools.MethodDelegate<System.Action<Humanoid, VisEquipment, bool>>(AccessTools.Method(typeof(Humanoid), "SetupVisEquipment"));


        private readonly Dialog   _dlg;
        private readonly Slot     _slot;
        private readonly TextMeshProUGUI _name, _count, _askLabel;
        private readonly float    _top;
        /// <summary>
        /// Current vertical offset of the switch row. _askY0 and _askLabelY0 hold its single-layout
        /// values so the label can be shifted by the same amount.
        /// </summary>
        private          float    _askY;
        private          readonly float _askY0, _askLabelY0;
        private TextMeshProUGUI _more;
        private bool            _manyMode;
        private readonly List<Slot> _pool = new List<Slot>(28);
        private readonly SwitchBox _ask;
        private readonly GoldButton _delete;
        private readonly List<KeyValuePair<Inventory, ItemDrop.ItemData>> _many = new List<KeyValuePair<Inventory, ItemDrop.ItemData>>(32);
        private Inventory         _inv;
        private ItemDrop.ItemData _item;
        private int               _amount;
        private string            _lang;
        /// <summary>
        /// Requested visibility. Tick passes it to the dialog each frame.
        /// </summary>
        private bool              _want;


        public bool Shown => _dlg.Shown;


        public TrashView(Transform parent)
        {
            _dlg = new Dialog(parent, "trash", W, H, Cancel);
            _top = _dlg.ContentTop;

            _slot = new Slot(_dlg.Panel, "item", 28f, _top, Cell, 40);

            TextStyle heading = TextStyles.Heading;
            // Vertical padding that centres a heading line, taken as 1.3 times the font size,
            // within the slot's height.
            float     gap     = (Cell - heading.Size * 1.3f) * 0.5f;

            _name = Ui.Label(_dlg.Panel, "name", heading, 0f, 0f, _top + gap + heading.Baseline(1.3f), _dlg.InnerW, TextAlignmentOptions.TopLeft);
            _name.overflowMode = TextOverflowModes.Ellipsis;

            _count = Ui.Label(_dlg.Panel, "count", TextStyle.Display(heading.Size, Palette.Ash, 14f), 0f, 0f, _top + gap + heading.Baseline(1.3f), 120f, TextAlignmentOptions.TopLeft);

            _askY = _askY0 = _top + Cell + 18f;
            // The switch is inverted: turning it on turns confirmation off.
            _ask = new SwitchBox(_dlg.Panel, "ask", v => Plugin.ConfirmTrash.Value = !v);
            Ui.Place(_ask.Root, 0f, 1f, 28f, -_askY, SwitchW, SwitchH);

            TextStyle small = TextStyles.SkillName;
            _askLabel  = Ui.Label(_dlg.Panel, "askl", small, 0f, 0f, _askY + (SwitchH - small.Size * 1.3f) * 0.5f + small.Baseline(1.3f), _dlg.InnerW, TextAlignmentOptions.TopLeft);
            _askLabelY0 = _askLabel.rectTransform.anchoredPosition.y;

            _delete = new GoldButton(_dlg.Panel, "del", 160f, Confirm, 50);
            _dlg.PadDefault = _delete.Root;
        }


        /// <summary>
        /// Stages a single item for confirmation, or deletes it right away when confirmation is switched off.
        /// </summary>
        public void Request(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            // Items the Pov mod treats as thrown are never trashed.
            if (Mods.Pov.On && Mods.Pov.Thrown(item)) return;
            if (inv == null || item == null || amount <= 0 || !Plugin.Trash.Value) return;
            // With confirmation off, the item is deleted right away and no dialog state changes.
            if (!Plugin.ConfirmTrash.Value) { Delete(inv, item, amount); return; }

            // Leaves many mode first so the single-item widgets are visible and the dialog is back
            // to its base size before they are laid out.
            LeaveMany();
            _inv    = inv;
            _item   = item;
            _amount = amount;
            _slot.Set(item);
            _name.text  = Loc.Item(item.m_shared.m_name);
            _count.text = amount > 1 ? string.Format(Loc.Multi, amount) : "";
            Layout();
            _want = true;
        }


        /// <summary>
        /// Every thrown item in the selection at once, one confirmation for the lot; a single survivor falls back to the single-item flow with its amount, and nothing left means there is nothing to ask about.
        /// </summary>
        public void RequestMany(List<KeyValuePair<Inventory, ItemDrop.ItemData>> list)
        {
            if (!Plugin.Trash.Value) return;

            _many.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                ItemDrop.ItemData item = list[i].Value;
                // Drops entries whose inventory is null or no longer holds the item.
                if (list[i].Key == null || item == null || !list[i].Key.ContainsItem(item)) continue;
                if (Mods.Pov.On && Mods.Pov.Thrown(item)) continue;
                _many.Add(list[i]);
            }
            if (_many.Count == 0) return;
            if (_many.Count == 1)
            {
                KeyValuePair<Inventory, ItemDrop.ItemData> one = _many[0];

                _many.Clear();
                // A single remaining entry is handled as a whole-stack single request.
                Request(one.Key, one.Value, one.Value.m_stack);
                return;
            }
            if (!Plugin.ConfirmTrash.Value) { DeleteMany(); return; }

            _inv   = null;
            _item  = null;
            _manyMode = true;
            LayoutMany();
            _want  = true;
        }


        /// <summary>
        /// Rechecks each entry, deletes whole stacks without per-item messages and then shows one
        /// summary with the number actually deleted.
        /// </summary>
        private void DeleteMany()
        {
            int done = 0;

            for (int i = 0; i < _many.Count; i++)
            {
                ItemDrop.ItemData item = _many[i].Value;

                if (!_many[i].Key.ContainsItem(item)) continue;
                if (Delete(_many[i].Key, item, item.m_stack, true)) done++;
            }
            _many.Clear();

            Player p = Player.m_localPlayer;
            if (done > 0 && p) p.Message(MessageHud.MessageType.TopLeft, string.Format(Loc.TrashedMany, done));
        }


        private void LayoutMany()
        {
            // Example with 30 entries: shown is 28, rows is 4, cols is 7, listW is 400 and listH
            // is 226. The "more" line then reports the remaining 2.
            int shown = Mathf.Min(_many.Count, MaxRows * Cols);
            int rows  = (shown + Cols - 1) / Cols;
            int cols  = Mathf.Min(shown, Cols);

            float listW = cols * (Sc + Sg) - Sg;
            float listX = 28f + (_dlg.InnerW - listW) * 0.5f;
            float listY = _top;
            float listH = rows * (Sc + Sg) - Sg;
            float more  = _many.Count > shown ? 22f : 0f;

            _slot.Root.gameObject.SetActive(false);
            _name.gameObject.SetActive(false);
            _count.gameObject.SetActive(false);

            // Slots are created only when the pool is too small. Later calls reuse them and hide
            // the extras.
            for (int i = _pool.Count; i < shown; i++) _pool.Add(new Slot(_dlg.Panel, "m" + i, 0f, 0f, Sc, 30));
            for (int i = 0; i < _pool.Count; i++)
            {
                bool on = i < shown;

                if (_pool[i].Root.gameObject.activeSelf != on) _pool[i].Root.gameObject.SetActive(on);
                if (!on) continue;

                _pool[i].Set(_many[i].Value);
                _pool[i].Root.anchoredPosition = new Vector2(listX + i % Cols * (Sc + Sg), -(listY + i / Cols * (Sc + Sg)));
            }

            if (_more == null) _more = Ui.Label(_dlg.Panel, "more", TextStyles.SkillName, 0f, 0f, 0f, _dlg.InnerW, TextAlignmentOptions.Top);
            _more.gameObject.SetActive(more > 0f);
            if (more > 0f)
            {
                _more.text = string.Format(Loc.TrashMore, _many.Count - shown);
                _more.rectTransform.anchoredPosition = new Vector2(28f, -(listY + listH + 6f));
            }

            // The switch row moves below the grid and the "more" line, and the dialog grows by the
            // same distance.
            _askY = listY + listH + more + 18f;
            _dlg.SetSize(W, H + _askY - _askY0);
            _dlg.SetTitle(string.Format(Loc.TrashConfirmMany, _many.Count), Loc.Cancel);
            LayoutAsk();
        }


        private void LeaveMany()
        {
            // Does nothing unless many mode is active, so single requests do not redo the layout
            // needlessly.
            if (!_manyMode) return;

            _manyMode = false;
            _askY     = _askY0;
            _many.Clear();

            _slot.Root.gameObject.SetActive(true);
            _name.gameObject.SetActive(true);
            _count.gameObject.SetActive(true);
            for (int i = 0; i < _pool.Count; i++) _pool[i].Root.gameObject.SetActive(false);
            if (_more != null) _more.gameObject.SetActive(false);
            _dlg.SetSize(W, H);
            _dlg.SetTitle(Loc.TrashConfirm, Loc.Cancel);
            LayoutAsk();
        }


        private void Confirm()
        {
            // Ignored while the plugin is inactive. The request stays staged until Tick cancels
            // it.
            if (!Plugin.Active) return;

            if (_manyMode) DeleteMany();
            else Delete(_inv, _item, _amount);
            Cancel();
        }


        /// <summary>
        /// Does not clear _many; LeaveMany does that once the dialog has hidden.
        /// </summary>
        private void Cancel()
        {
            _want = false;
            _inv  = null;
            _item = null;
        }


        /// <summary>
        /// Clears either hidden hand slot that holds this item, and refreshes the visuals only when
        /// one of them matched.
        /// </summary>
        public static void Unhide(Player player, ItemDrop.ItemData item)
        {
            bool worn = false;

            if (HiddenLeft(player) == item) { HiddenLeft(player) = null; worn = true; }
            if (HiddenRight(player) == item) { HiddenRight(player) = null; worn = true; }
            if (worn) SetupVis(player, VisRef(player), false);
        }


        private static bool Delete(Inventory inv, ItemDrop.ItemData item, int amount, bool quiet = false)
        {
            Player p = Player.m_localPlayer;
            if (!p || !inv.ContainsItem(item)) return false;
            // Only the player's own inventory needs unequipping. Hidden hand slots are cleared
            // only when the whole stack goes.
            if (Slots.IsPlayer(inv))
            {
                if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
                if (amount >= item.m_stack) Unhide(p, item);
            }

            string    name = Loc.Item(item.m_shared.m_name);
            Sprite    icon = item.GetIcon();
            // The amount is clamped to the stack size. A request for 15 from a stack of 10 removes
            // 10, and the message reports 10.
            amount = Mathf.Min(amount, item.m_stack);
            inv.RemoveItem(item, amount);
            if (!quiet) p.Message(MessageHud.MessageType.TopLeft, string.Format(Loc.Trashed, name), amount, icon);
            return true;
        }


        /// <summary>
        /// The count rides to the right of the title, so both share the slot's height and their combined width picks the start.
        /// </summary>
        private void Layout()
        {
            // An empty count takes up no width and no gap.
            float countW = _count.text.Length > 0 ? Ui.Measure(_count, _count.text).x + Gap : 0f;
            // The name is capped so that the slot, its 16-pixel margin and the count still fit
            // within the inner width.
            float maxW   = _dlg.InnerW - Cell - 16f - countW;
            float nameW  = Mathf.Min(Ui.Measure(_name, _name.text).x + 4f, maxW);
            float x      = 28f + (_dlg.InnerW - (Cell + 16f + nameW + countW)) * 0.5f;

            _slot.Root.anchoredPosition        = new Vector2(x, -_top);
            _name.rectTransform.sizeDelta      = new Vector2(nameW, _name.rectTransform.sizeDelta.y);
            _name.rectTransform.anchoredPosition  = new Vector2(x + Cell + 16f, _name.rectTransform.anchoredPosition.y);
            _count.rectTransform.anchoredPosition = new Vector2(x + Cell + 16f + nameW + Gap, _count.rectTransform.anchoredPosition.y);
            LayoutAsk();
        }


        /// <summary>
        /// The switch and its label travel together; the switch is ON while confirmation is off.
        /// </summary>
        private void LayoutAsk()
        {
            if (_askLabel.text != Loc.TrashAsk) _askLabel.text = Loc.TrashAsk;
            float w = Ui.Measure(_askLabel, _askLabel.text).x + 4f;
            float x = 28f + (_dlg.InnerW - (SwitchW + Gap + w)) * 0.5f;

            _ask.Root.anchoredPosition       = new Vector2(x, -_askY);
            _askLabel.rectTransform.sizeDelta = new Vector2(w, _askLabel.rectTransform.sizeDelta.y);
            // The label moves by the same delta as the switch from its original position.
            _askLabel.rectTransform.anchoredPosition = new Vector2(x + SwitchW + Gap, _askLabelY0 - (_askY - _askY0));
        }


        private bool AnyLeft()
        {
            // True while at least one staged entry is still in its inventory. Tick cancels the
            // many request once none are left.
            for (int i = 0; i < _many.Count; i++) if (_many[i].Key.ContainsItem(_many[i].Value)) return true;
            return false;
        }


        private void Relocalize()
        {
            _dlg.SetTitle(_manyMode ? string.Format(Loc.TrashConfirmMany, _many.Count) : Loc.TrashConfirm, Loc.Cancel);
            _askLabel.text = Loc.TrashAsk;
            LayoutAsk();
            // A non-null _item means single mode, so only then is the item row relaid for the new
            // text widths.
            if (_item != null) Layout();

            _delete.SetLabel(Loc.TrashDelete);
            _delete.SetWidth(Ui.Measure(_delete.Text, Loc.TrashDelete).x + 72f);
            _dlg.LayoutFooter(_delete, 16f);
        }


        public void Tick()
        {
            // Cancels when the plugin goes inactive, the inventory closes, or the staged items
            // have vanished.
            if (_want && (!Plugin.Active || !HudRoot.InventoryOpen || (_manyMode ? !AnyLeft() : (_inv == null || !_inv.ContainsItem(_item))))) Cancel();
            // The many layout is kept until the dialog reports itself hidden, and only then is the
            // single layout restored.
            if (!_want && _manyMode && !_dlg.Shown) LeaveMany();
            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown) return;

            string lang = Loc.Stamp;
            // Loc.Stamp changes when the language changes, and texts and widths are rebuilt only
            // then.
            if (lang != _lang) { _lang = lang; Relocalize(); }

            // Synced every frame so config changes made elsewhere show up on the switch.
            _ask.Set(!Plugin.ConfirmTrash.Value);
            _ask.Tick();
        }
    }
}
