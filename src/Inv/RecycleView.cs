using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#nullable disable

namespace LanlaNia.Inv
{
    // Confirmation panel for breaking down one item: it shows the item and its name, says what
    // is about to happen and lets the player stop before the item is destroyed.
    public sealed class RecycleView
    {
        private const float W = 480f;
        private const float H = 290f;
        private const int Cell = 64;

        private readonly InventoryGui _gui;
        private readonly Dialog _dlg;
        private readonly Slot _slot;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _note;
        private readonly float _top;
        private readonly GoldButton _go;

        private ItemDrop.ItemData _item;
        private string _lang;
        private bool _want;

        public bool Shown => _dlg.Shown;

        public RecycleView(InventoryGui gui, Transform parent)
        {
            _gui = gui;
            _dlg = new Dialog(parent, "recycle", W, H, Cancel, false, true);
            _top = _dlg.ContentTop;

            // The item sits in an inventory cell, so it reads as the item it is.
            _slot = new Slot(_dlg.Panel, "item", 28f, _top, Cell, 40, null, true);

            // The heading is centred vertically on the cell.
            TextStyle heading = TextStyles.Heading;
            // Offsets the baseline so the heading's line box, taken at 1.3 line height, sits in
            // the middle of the 64-unit cell.
            float nameY = _top + (Cell - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f);
            _name = Ui.Label(_dlg.Panel, "name", heading, 0, 0, nameY, _dlg.InnerW,
                TextAlignmentOptions.TopLeft);
            _name.overflowMode = TextOverflowModes.Ellipsis;

            TextStyle body = TextStyle.Body(15, Palette.Linen);
            _note = Ui.Label(_dlg.Panel, "note", body,
                0f, 28f,
                _top + Cell + 18f + body.Baseline(1.35f), _dlg.InnerW, TextAlignmentOptions.Top);
            _note.textWrappingMode = TextWrappingModes.Normal;

            _go = new GoldButton(_dlg.Panel, "go", 160, Confirm, 50, false, null);
        }

        // Equipped items and items in the top row ask for confirmation first.
        public static bool Needs(Player player, ItemDrop.ItemData item)
        {
            if (!player || item == null) return false;
            if (player.IsItemEquiped(item)) return true;
            return item.m_gridPos.y == 0 && player.GetInventory().ContainsItem(item);
        }

        // Opens the panel for an item already chosen.
        public void Request(ItemDrop.ItemData item)
        {
            _item = item;
            _slot.Set(item);
            _name.text = Loc.Item(item.m_shared.m_name);
            _lang = null;
            _want = true;
        }

        private void Confirm()
        {
            // Reads the item before clearing it; the provider then works from the list's current
            // selection, which Tick keeps on the stored item.
            if (!Plugin.Active || _item == null) return;
            _want = false;
            _item = null;

            // Whichever provider owns the list is the one that runs the break-down.
            if (Recycling.Own) Recycling.Confirmed(_gui);
            else Mods.Recycle.Confirmed(_gui);
        }

        private void Cancel()
        {
            _want = false;
            _item = null;
        }

        private void Layout()
        {
            // Room left for the name beside the cell and its 16-unit gap; longer names are cut to
            // this width and end in an ellipsis.
            float span = _dlg.InnerW - Cell - 16f;
            float tw = Mathf.Min(Ui.Measure(_name, _name.text).x + 4f, span);
            // The item and its name are one pair on the panel, centred together.
            float gx = 28f + (_dlg.InnerW - Cell - 16f - tw) * 0.5f;
            _slot.Root.anchoredPosition = new Vector2(gx, -_top);
            _name.rectTransform.sizeDelta = new Vector2(tw, _name.rectTransform.sizeDelta.y);
            _name.rectTransform.anchoredPosition = new Vector2(gx + Cell + 16f,
                _name.rectTransform.anchoredPosition.y);
        }

        private void Relocalize()
        {
            _dlg.SetTitle(Loc.RecycleConfirm, Loc.Cancel);
            _note.text = Loc.RecycleAsk;
            // A higher-quality item handled by the other provider is only taken down a level.
            string ask = _item != null && _item.m_quality > 1 && !Recycling.Own
                ? Loc.RecycleDown
                : Loc.RecycleBtn;
            _go.SetLabel(ask);
            _go.SetWidth(Ui.Measure(_go.Text, ask).x + 72f);
            _dlg.LayoutFooter(_go, 16f);
            // Layout runs after the label is set, because it measures the name's current text.
            if (_item != null) Layout();
        }

        public void Tick()
        {
            // Drops a pending request once the inventory closes, recycling stops, the mod is
            // switched off, or the list's selection is no longer the item shown, so the panel
            // never stays up on a stale item.
            if (_want && (!Plugin.Active || !HudRoot.InventoryOpen || !Recycling.Active || _item == null
                || CraftState.ItemOf(CraftState.Selected(_gui)) != _item))
                Cancel();

            _dlg.Show(_want);
            _dlg.Tick();
            // Relocalizing is deferred until the panel is showing; the stamp comparison then runs
            // it once per language change and again after each Request, which resets the stamp.
            if (!_dlg.Shown) return;

            string lang = Loc.Stamp;
            // Recording the stamp first means Relocalize runs only once per change.
            if (lang != _lang) { _lang = lang; Relocalize(); }
        }

    }
}
