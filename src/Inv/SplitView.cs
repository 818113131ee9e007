/*
 * Mirrors the game's split-stack dialog with this mod's own dialog while leaving the vanilla one
 * running underneath. Tick runs each frame: it fades the vanilla dialog out through a CanvasGroup,
 * opens this view the first frame the vanilla dialog is active, and closes it when that dialog
 * ends or the inventory hides. Every change from dragging, digits, arrows or the pad goes through
 * Set or Push into SplitDialog.SliderValue, and Tick reads that value back so changes made by the
 * game also show. Confirm and Enter call the game's own SplitOk through a reflected delegate, and
 * Cancel calls SplitCancel. Keys should run before other key handling while the dialog is open.
 */
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    // The split-stack dialog. It is a live window on the vanilla m_splitSlider: the game drives the
    // slider and the dialog owns its own keys, so nothing is replaced and the mod stays in sync.
    // Typing a number, stepping with the arrows, or dragging — all one control.
    public sealed class SplitView
    {
        readonly InventoryGui _gui;
        readonly Dialog _dlg;
        readonly Slot _slot;
        readonly TextMeshProUGUI _name, _amount;
        readonly SliderBar _slider;
        readonly GoldButton _ok;
        readonly float _top;
        CanvasGroup _vanilla;
        /// <summary>
        /// _typed holds the digits typed so far; _typedAt is when the last one came, so a pause of
        /// over a second starts a new number.
        /// </summary>
        string _typed = "", _lang;
        float _typedAt = -10f;
        /// <summary>
        /// _max is the largest amount allowed, taken from the vanilla slider in Open; _last is the
        /// amount on screen, and -1 forces the next Refresh to write.
        /// </summary>
        int _max = -1, _last = -1;
        /// <summary>
        /// True only while this view mirrors an active vanilla split; Push, Confirm and Keys do
        /// nothing while it is false.
        /// </summary>
        bool _want;
        const float W = 380f, Cell = 64f;

        public bool Shown { get { return _dlg.Shown; } }

        /// <summary>
        /// Bound through HarmonyLib to the game's SplitOk, so calling it does what the vanilla OK
        /// button does; No does the same for SplitCancel.
        /// </summary>
        static readonly System.Action<SplitDialog> Ok =
            AccessTools.MethodDelegate<System.Action<SplitDialog>>(
                AccessTools.Method(typeof(SplitDialog), "SplitOk"));

        static readonly System.Action<SplitDialog> No =
            AccessTools.MethodDelegate<System.Action<SplitDialog>>(
                AccessTools.Method(typeof(SplitDialog), "SplitCancel"));

        /// <summary>
        /// Reads InventoryGui's m_splitItem, the stack being split, for the icon and name.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> SplitItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_splitItem");

        public SplitView(InventoryGui gui, Transform parent)
        {
            _gui = gui;
            // The height of 100 is only a start; SetSize at the end of the constructor sets the
            // real height.
            _dlg = new Dialog(parent, "split", W, 100f, Cancel, false, true);
            _dlg.PadManual = true;
            _top = _dlg.ContentTop;

            _slot = new Slot(_dlg.Panel, "item", 28f, _top, (int)Cell, 40, null, true);

            TextStyle ns = TextStyles.CardTitle;
            // Centers the name vertically on the 64-pixel slot: half the slot height left over
            // after one 1.3-spaced line, plus the baseline offset.
            _name = Ui.Label(_dlg.Panel, "name", ns, 0f, 0f,
                _top + (Cell - ns.Size * 1.3f) * 0.5f + ns.Baseline(1.3f), _dlg.InnerW,
                TextAlignmentOptions.TopLeft);
            _name.overflowMode = TextOverflowModes.Ellipsis;

            TextStyle amt = TextStyle.Display(22f, Palette.Gold);
            float y = _top + Cell + 14f;
            _amount = Ui.Label(_dlg.Panel, "amount", amt, 0f, 28f, y + amt.Baseline(1.2f), _dlg.InnerW,
                TextAlignmentOptions.Top);
            float sy = y + amt.Size * 1.2f + 12f;

            // The 1 to 2 range is replaced in Open; dragging rounds the value to a whole number
            // and pushes it.
            _slider = new SliderBar(_dlg.Panel, "sl", _dlg.InnerW, 1f, 2f, v => Push(Mathf.RoundToInt(v)));
            Ui.Place(_slider.Root, 0f, 1f, 28f, -sy, _dlg.InnerW, 22f);

            _ok = new GoldButton(_dlg.Panel, "ok", 160f, Confirm, 50, false);
            // The height stacks the slider's top, its 22 pixels, an 18 gap, the 50-pixel button
            // and 28 of bottom padding.
            float hh = sy + 22f + 18f + 50f + 28f;
            _dlg.SetSize(W, hh);
        }

        void Push(int v)
        {
            SplitDialog sd = _gui.m_splitDialog;
            if (!_want || sd == null || !sd.IsActive)
                return;
            // Out-of-range values are pulled in, so with _max 20 a push of 25 writes 20, and the
            // game is only written when its value differs.
            v = Mathf.Clamp(v, 1, _max);
            if ((int)sd.SliderValue != v)
                sd.SliderValue = v;
            Refresh(v);
        }

        void Set(int v)
        {
            v = Mathf.Clamp(v, 1, _max);
            // Keyboard and pad input move this slider as well as the game's value, since they do
            // not come from a drag.
            _slider.Set(v);
            Push(v);
        }

        void Refresh(int v)
        {
            // Skips the string rebuild when nothing changed; with _max 20 and v 7 the label reads
            // "7 / 20".
            if (v == _last)
                return;
            _last = v;
            _amount.text = v + " / " + _max;
        }

        void Confirm()
        {
            SplitDialog sd = _gui.m_splitDialog;
            if (!_want || sd == null || !sd.IsActive)
                return;
            // Cleared before calling the game so that later Push, Confirm or Keys calls are
            // ignored.
            _want = false;
            Ok(sd);
        }

        void Cancel()
        {
            SplitDialog sd = _gui.m_splitDialog;
            // Cleared even when the vanilla dialog is already gone, so the view closes either way.
            _want = false;
            if (sd != null && sd.IsActive)
                No(sd);
        }

        void Open(SplitDialog sd)
        {
            ItemDrop.ItemData item = SplitItem(_gui);
            // At least 1, so the range stays valid even if the vanilla slider's max is 0.
            _max = Mathf.Max(1, (int)sd.m_splitSlider.maxValue);
            _slider.SetRange(1f, _max);
            _slot.SetIcon(item != null ? item.GetIcon() : null, false);
            _name.text = item != null ? Loc.Item(item.m_shared.m_name) : "";
            // Runs after the name is set, because Layout measures the name text.
            Layout();
            _last = -1;
            _typed = "";
            int v = Mathf.Clamp((int)sd.SliderValue, 1, _max);
            _slider.Set(v);
            Refresh(v);
            // Set last, so any Push fired while the slider is being set up returns early.
            _want = true;
        }

        // First claim on the keys while the dialog is open; true when they were taken.
        public bool Keys()
        {
            SplitDialog sd = _gui.m_splitDialog;
            // Returns false, leaving the keys to others, unless the view is open and the vanilla
            // slider is active in the hierarchy.
            if (!_want || sd == null || !sd.IsActive || !sd.m_splitSlider.gameObject.activeInHierarchy)
                return false;
            for (int d = 0; d < 10; d++)
            {
                // Unity numbers Keypad0 to Keypad9 from 256 and Alpha0 to Alpha9 from 48, so both
                // digit rows count.
                if (ZInput.GetKeyDown((KeyCode)(256 + d), true) || ZInput.GetKeyDown((KeyCode)(48 + d), true))
                {
                    if (Time.unscaledTime - _typedAt > 1f)
                        _typed = "";
                    _typedAt = Time.unscaledTime;
                    string next = _typed + d;
                    int cand;
                    // A digit that would overflow starts a new number: with _max 30, typing 4 then
                    // 7 gives 7, but with _max 50 it gives 47. A 0 after other digits also starts
                    // over, and 0 alone is clamped to 1 by Set.
                    if (!int.TryParse(next, out cand) || cand > _max || (cand == 0 && _typed.Length > 0))
                    {
                        next = d.ToString();
                        cand = d;
                    }
                    _typed = next;
                    Set(cand);
                }
            }
            // Read after the digit handling, so the arrows step from any value just typed.
            int cur = (int)sd.SliderValue;
            if (ZInput.GetKeyDown(KeyCode.LeftArrow, true) && cur > 1)
            {
                _typed = "";
                Set(cur - 1);
            }
            if (ZInput.GetKeyDown(KeyCode.RightArrow, true) && cur < _max)
            {
                _typed = "";
                Set(cur + 1);
            }
            Vector2Int pad = Pad.On ? Pad.Dir() : Vector2Int.zero;
            if (pad.x != 0 || pad.y != 0)
            {
                _typed = "";
                // Horizontal pad input steps by 1 and vertical by a tenth of the stack, at least
                // 1; with _max 50, up adds 5.
                int step = pad.y != 0 ? Mathf.Max(1, _max / 10) : 1;
                Set(Mathf.Clamp(cur + (pad.x != 0 ? pad.x : pad.y) * step, 1, _max));
            }
            if (ZInput.GetKeyDown(KeyCode.KeypadEnter, true) || ZInput.GetKeyDown(KeyCode.Return, true)
                || (Pad.On && Pad.Down(Pad.Btn.A)))
            {
                // Consumes the A press so no other handler also acts on it.
                Pad.Eat(Pad.Btn.A);
                _want = false;
                Ok(sd);
            }
            // Reports the keys as taken even on frames with no press, so nothing else reads them
            // while the dialog is open.
            return true;
        }

        void Layout()
        {
            // Centers the slot and name as one group; a name measuring 100 gives nw 104 and total
            // 184, so x is 28 plus half of InnerW minus 184, and a longer name is capped to the
            // room left after the slot.
            float tw = Ui.Measure(_name, _name.text).x + 4f;
            float maxW = _dlg.InnerW - Cell - 16f;
            float nw = Mathf.Min(tw, maxW);
            float total = Cell + 16f + nw;
            float x = 28f + (_dlg.InnerW - total) * 0.5f;
            _slot.Root.anchoredPosition = new Vector2(x, -_top);
            _name.rectTransform.sizeDelta = new Vector2(nw, _name.rectTransform.sizeDelta.y);
            _name.rectTransform.anchoredPosition = new Vector2(x + Cell + 16f, _name.rectTransform.anchoredPosition.y);
        }

        void Relocalize()
        {
            // Records the language stamp so Tick only calls this again after the language changes.
            _lang = Loc.Stamp;
            _dlg.SetTitle(Loc.SplitTitle, Loc.Cancel);
            _ok.SetLabel(Loc.SplitOk);
            // The button is at least 120 wide and otherwise fits its label with 72 of padding.
            _ok.SetWidth(Mathf.Max(120f, Ui.Measure(_ok.Text, Loc.SplitOk).x + 72f));
            _dlg.LayoutFooter(_ok, 16f);
            // The name only depends on an item while a split is open.
            if (_want)
                Layout();
        }

        public void Tick(bool applied)
        {
            SplitDialog sd = _gui.m_splitDialog;
            bool open = sd != null && sd.IsActive;
            bool use = applied && Plugin.Active;

            // Keep the vanilla dialog's raycasts off while we own the surface, never deactivate it.
            if (sd != null)
            {
                if (_vanilla == null)
                    _vanilla = sd.GetComponent<CanvasGroup>() ?? sd.gameObject.AddComponent<CanvasGroup>();
                bool hide = use;
                // Writes only when the alpha must change, not every frame.
                if (_vanilla.alpha != (hide ? 0f : 1f))
                {
                    _vanilla.alpha = hide ? 0f : 1f;
                    _vanilla.blocksRaycasts = !hide;
                    _vanilla.interactable = !hide;
                }
            }

            // Opens on the first frame the vanilla dialog is active with the mod applied.
            if (open && use && !_want)
                Open(sd);
            // Closes when the vanilla dialog closes, the mod is off, or the inventory is hidden.
            if (_want && (!open || !use || !InventoryGui.IsVisible()))
                _want = false;

            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown)
                return;
            if (_lang != Loc.Stamp)
                Relocalize();
            // Follows the game's slider value each frame, so changes made outside this view still
            // update the bar and label.
            if (_want && open)
            {
                int v = Mathf.Clamp((int)sd.SliderValue, 1, _max);
                if (v != _last)
                {
                    _slider.Set(v);
                    Refresh(v);
                }
            }
        }
    }
}
