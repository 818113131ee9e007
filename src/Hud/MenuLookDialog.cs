/*
 * Builds a settings panel for the main menu, where three switches write straight into config
 * values and a segmented picker turns its index into a main-menu on/off flag plus a layout. While
 * the panel is shown, each Tick updates the localized texts only when the language stamp has
 * changed. It then copies the current config values back into the controls, so changes made
 * elsewhere still show, and it enables or dims the dependent rows. The owner must call Tick every
 * frame; the close button and Escape both hide the panel through Show(false).
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

namespace LanlaNia.Hud;

// Menu Look — main-menu customization dialog: layout picker plus logo, middle text and
// mod-extras toggles. The logo toggle is dimmed while the main menu isn't replaced, and the
// middle toggle only applies to the centered layout without a logo.
public sealed class MenuLookDialog
{
    private const float W = 560, H = 388;

    private readonly Dialog _dlg;
    private readonly TextMeshProUGUI _layoutLabel, _logoLabel, _midLabel, _extrasLabel;
    private readonly SwitchBox _mid;
    private readonly SwitchBox _extras;
    private readonly Seg _layout;
    private readonly SwitchBox _logo;

    private readonly RectTransform _logoRow;

    public bool Shown => _dlg.Shown;

    public MenuLookDialog(Transform parent)
    {
        _dlg = new Dialog(parent, "LanlaNia_MenuLook", W, H, () => Show(false));
        var p = _dlg.Panel;
        const float egdeOffset = 28;
        // r is a running top offset that moves the next row down: 54 after the picker and 44 after
        // each switch row.
        float r = _dlg.ContentTop + 4;

        var secStyle = TextStyles.CardLabel;
        // The offset centers the label's line box (font size × 1.3) inside the 32-unit picker row
        // and then adds the baseline; for example, a size of 14 gives (32 − 18.2) / 2 = 6.9 plus
        // the baseline.
        _layoutLabel = Ui.Label(p, "lay", secStyle, 0, egdeOffset, r + (32 - secStyle.Size * 1.3f) * .5f + secStyle.Baseline(1.3f), 220, TextAlignmentOptions.TopLeft);
        _layout = new Seg(p, "seg", new[] { "target", "layers", "valknut" }, Pick);
        _layout.Root.anchoredPosition = new Vector2(-egdeOffset, -r);
        r += 54;

        _logoRow = Ui.TL(p, "logo", egdeOffset, r, W - egdeOffset * 2, 22);
        _logoLabel = Ui.Label(_logoRow, "t", secStyle, 0, 0, (22 - secStyle.Size * 1.3f) * .5f + secStyle.Baseline(1.3f), 360, TextAlignmentOptions.TopLeft);
        _logo = new SwitchBox(_logoRow, "sw", v => Plugin.MenuLogo.Value = v);
        // Anchor, pivot and position at the right-middle keep the switch flush with the row's
        // right edge and centered vertically.
        _logo.Root.pivot = _logo.Root.anchorMin = _logo.Root.anchorMax = new Vector2(1, .5f);
        _logo.Root.anchoredPosition = Vector2.zero;
        r += 44;

        var mid = Ui.TL(p, "mid", egdeOffset, r, W - egdeOffset * 2, 22);
        _midLabel = Ui.Label(mid, "t", secStyle, 0, 0, (22 - secStyle.Size * 1.3f) * .5f + secStyle.Baseline(1.3f), 400, TextAlignmentOptions.TopLeft);
        _mid = new SwitchBox(mid, "sw", v => Plugin.MenuMiddle.Value = v);
        _mid.Root.pivot = _mid.Root.anchorMin = _mid.Root.anchorMax = new Vector2(1, .5f);
        _mid.Root.anchoredPosition = Vector2.zero;
        r += 44;

        var extras = Ui.TL(p, "extras", egdeOffset, r, W - egdeOffset * 2, 22);
        _extrasLabel = Ui.Label(extras, "t", secStyle, 0, 0, (22 - secStyle.Size * 1.3f) * .5f + secStyle.Baseline(1.3f), 400, TextAlignmentOptions.TopLeft);
        _extras = new SwitchBox(extras, "sw", v => Plugin.MenuModExtras.Value = v);
        _extras.Root.pivot = _extras.Root.anchorMin = _extras.Root.anchorMax = new Vector2(1, .5f);
        _extras.Root.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Holds the last localization stamp that was applied; it starts as null, so the first shown
    /// Tick fills in every text.
    /// </summary>
    private string _lang;

    /// <summary>
    /// Indexes 0 and 1 turn the replaced menu on and cast straight to MenuSide, so the picker order
    /// must match MenuSide's first values; index 2 only turns the replacement off and keeps the
    /// stored layout.
    /// </summary>
    private static void Pick(int i) { Prefs.MainMenu.On.Value = i < 2; if (i < 2) Plugin.MainMenuLayout.Value = (Plugin.MenuSide)i; }
    /// <summary>
    /// Making the dialog the last sibling draws it above everything else under the same parent.
    /// </summary>
    public void Show(bool on = true) { if (on) _dlg.Root.SetAsLastSibling(); _dlg.Show(on); }

    public void Tick()
    {
        // While the panel is hidden nothing runs, so a language change is picked up on the next
        // shown frame.
        if (!_dlg.Shown) return;
        if (_lang != Loc.Stamp)
        {
            _lang = Loc.Stamp;
            _dlg.SetTitle(Loc.MenuLook, Loc.CloseBtn);
            _layoutLabel.text = Loc.OptMainMenuLayout; _logoLabel.text = Loc.OptMenuLogo; _midLabel.text = Loc.OptMenuMiddle; _extrasLabel.text = Loc.OptMenuModExtras;
            _layout.SetLabels(new[] { Loc.MenuLayCenter, Loc.MenuLayLeft, Loc.MenuLayVanilla }, false);
        }

        // This reverses Pick: when the replacement is off, the picker shows index 2 whatever
        // layout is stored.
        _layout.SetOn(Prefs.MainMenu.On.Value ? (int)Plugin.MainMenuLayout.Value : 2);

        bool menuOn = Prefs.MainMenu.On.Value;
        _logo.SetEnabled(menuOn);
        // Config is the source of truth here, so a value changed elsewhere overwrites the switch
        // only when the two differ.
        if (_logo.Value != Plugin.MenuLogo.Value) _logo.Set(Plugin.MenuLogo.Value, false);
        _logo.Tick();
        // For example, a Center layout with the logo on disables the middle switch, because all
        // three conditions must hold.
        bool midVisible = menuOn && Plugin.MainMenuLayout.Value == Plugin.MenuSide.Center && !Plugin.MenuLogo.Value;
        _mid.SetEnabled(midVisible);
        _midLabel.alpha = midVisible ? 1 : .4f;
        _logoLabel.alpha = menuOn ? 1 : .4f;
        if (_mid.Value != Plugin.MenuMiddle.Value) _mid.Set(Plugin.MenuMiddle.Value, false);
        _mid.Tick();
        if (_extras.Value != Plugin.MenuModExtras.Value) _extras.Set(Plugin.MenuModExtras.Value, false);
        _extras.Tick();
        _dlg.Tick();
        // Escape is checked after the dialog's own Tick, so the panel closes within that same
        // frame.
        if (ZInput.GetKeyDown(KeyCode.Escape)) Show(false);
    }
}
