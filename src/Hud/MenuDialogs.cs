/*
 * Draws replacement dialogs over the start menu's world-creation, add-server, server-options and
 * manage-saves panels and keeps each one matched to its native panel every frame. MenuDialogs
 * builds the dialogs inside one stretched host that sits above the native panels, and its Tick
 * polls each dialog in turn with the same drive flag. A dialog opens when its native panel is
 * active and Drives() holds. It re-reads its labels from the native hierarchy whenever Loc.Stamp
 * changes, pushes edits into the native inputs and forwards clicks by invoking the native buttons.
 * The static Live and Covered flags tell other code whether this layer exists and whether one of
 * the first three dialogs is up.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ui = LanlaNia.Components.Ui;

namespace LanlaNia.Hud;

/// <summary>
/// The world-setup dialogs drawn over the game's own panels: New World, Add Server,
/// Server Options / Modifiers and Manage Saves. The native panels keep doing the work;
/// ours copy their text and forward every action into the real inputs and buttons, so
/// pressing "Create" still clicks the game's button.
/// </summary>
public sealed class MenuDialogs
{
    /// <summary>
    /// Set only at the end of the constructor, so Drives() returns false until the dialogs exist.
    /// </summary>
    public static bool Live;
    /// <summary>
    /// Recomputed on every Tick from the world, modifiers and add-server dialogs; the saves dialog
    /// is not counted.
    /// </summary>
    public static bool Covered;

    // With a gamepad active the native panels are left as they are.
    public static bool Drives() =>
        Live && Prefs.MainMenu.Active && (ZInput.instance == null || !ZInput.IsGamepadActive());

    /// <summary>
    /// Full-size node under the native panels' parent. All four dialogs are built inside it, so
    /// moving it to the end of the sibling list lifts them together.
    /// </summary>
    private readonly RectTransform _host;
    private readonly WorldDialog _world;
    private readonly AddServerDialog _add;
    private readonly ModifiersDialog _mods;
    private readonly SavesDialog _saves;

    /// <summary>
    /// Needs f.m_startGamePanel, because its parent hosts the layer. The saves dialog is optional:
    /// it stays null when the menu has no manage-saves panel, and Tick then skips it.
    /// </summary>
    public MenuDialogs(FejdStartup f)
    {
        var parent = f.m_startGamePanel.transform.parent;
        _host              = Ui.Stretch(parent, "LanlaNia_MenuDialogs");
        // Puts the layer after the native panels so it draws over them; Tick does this again
        // whenever a dialog opens.
        _host.SetAsLastSibling();
        _world             = new WorldDialog(f, _host);
        _mods              = new ModifiersDialog(f, _host);
        _add               = new AddServerDialog(f, _host);
        _saves             = f.m_manageSavesMenu ? new SavesDialog(f.m_manageSavesMenu, _host) : null;
        Live = true;
    }

    /// <summary>
    /// Runs once per frame. Each dialog gets the same drive flag and reports true only on the frame
    /// it opens. If any opens, the host is moved to the end of its parent's children again.
    /// </summary>
    public void Tick()
    {
        bool drive = Drives();

        bool raise = false;
        // Using |= instead of || means every dialog still ticks after an earlier one has returned
        // true.
        raise |= _world.Tick(drive);
        raise |= _mods.Tick(drive);
        raise |= _add.Tick(drive);

        // Keyboard picked up by one of our fields must not drive the world behind.
        Covered = _world.Shows || _mods.Shows || _add.Shows;

        if (_saves != null)
            raise |= _saves.Tick(drive);

        if (raise) _host.SetAsLastSibling();
    }

    // ---- shared -------------------------------------------------------------

    internal static void Press(Button b)
    {
        // Clicks only a live, active and interactable button, so a disabled native action cannot
        // be triggered from the copy either.
        if (b && b.gameObject.activeInHierarchy && b.interactable) b.onClick.Invoke();
    }

    /// Text of a Localize component, which may be several levels below it.
    internal static string TextOf(Component c)
    {
        // Looks through inactive children too. A missing component yields "", and zero-width
        // spaces and plain spaces are trimmed from both ends.
        var t = c ? c.GetComponentInChildren<TMP_Text>(true) : null;
        return t ? t.text.Trim('\u200B', ' ') : "";
    }

    internal static void Hide(GameObject go, bool hide)
    {
        // Hides through CanvasGroup alpha and raycast blocking instead of SetActive. The native
        // panel therefore stays active, and the activeInHierarchy checks the dialogs rely on keep
        // working.
        if (!go) return;
        var g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        float a = hide ? 0f : 1f;
        // Writes only when a value actually changes; interactable always follows blocksRaycasts.
        if (g.alpha != a) g.alpha = a;
        if (g.blocksRaycasts == hide) { g.blocksRaycasts = !hide; g.interactable = !hide; }
    }

    /// <summary>
    /// Section label at the dialog's left inset (x 28), 18 high and w wide, kept on one line.
    /// </summary>
    internal static TextMeshProUGUI Head(RectTransform parent, string name, float y, float w)
    {
        var t = Ui.Text(Ui.TL(parent, name, 28f, y, w, 18f),
                        TextStyle.SemiBold(13f, Palette.Ash, 3f));
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }

    /// <summary>
    /// Either Return or the keypad Enter counts, and both are polled with the same extra flag.
    /// </summary>
    internal static bool Enter() =>
        ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);

    // One column head: brass caps between two fading rules.
    internal sealed class SectionHead
    {
        /// <summary>
        /// The two hairlines on either side of the centred caption; Place sizes them.
        /// </summary>
        private readonly RectTransform _l, _r;
        private readonly float _w;
        public readonly TextMeshProUGUI Text;

        /// <summary>
        /// Builds the row once; Place positions it and fits the rules around the caption.
        /// </summary>
        public SectionHead(RectTransform parent, string name, float w)
        {
            _w = w;
            var row = Ui.TL(parent, name, 28f, 0f, w, 18f);
            Text = Ui.Text(Ui.Stretch(row, "t"),
                           TextStyle.SemiBold(13f, Palette.Brass, 3f), TextAlignmentOptions.Center);
            Text.textWrappingMode = TextWrappingModes.NoWrap;

            _l = Ui.TL(row, "l", 0, 8.5f, 10, 1);
            _r = Ui.TR(row, "r", 0, 8.5f, 10, 1);
            Ui.Img(_l, Skin.HGradient(64, Palette.Clear, Palette.Brass55)).raycastTarget = false;
            Ui.Img(_r, Skin.HGradient(64, Palette.Brass55, Palette.Clear)).raycastTarget = false;
        }

        /// <summary>
        /// Moves the whole row (the caption's parent) to y below the top and gives each rule half
        /// of the leftover width, minus 16 px. For example, w 664 with a 200 px caption gives (664
        /// - 200) / 2 - 16 = 216 per side. A caption wider than w - 32 clamps the rules to 0.
        /// </summary>
        public void Place(float y, string text)
        {
            Text.rectTransform.parent.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(28f, -y);
            if (Text.text != text) Text.text = text;

            float half = Mathf.Max(0f, (_w - Ui.Measure(Text, text).x) * .5f - 16f);
            _l.sizeDelta = new Vector2(half, 1);
            _r.sizeDelta = new Vector2(half, 1);
        }
    }

    // ---- New World ----------------------------------------------------------

    private sealed class WorldDialog
    {
        /// <summary>
        /// Fixed dialog width; the height is worked out from the content in the constructor.
        /// </summary>
        private const float W = 520f;

        private readonly FejdStartup _f;
        private readonly LanlaNia.Components.Dialog _dlg;
        private readonly TextMeshProUGUI _lName, _lSeed, _tip;
        private readonly SearchBox _name, _seed;
        private readonly Tb _dice;
        private readonly GoldButton _done;

        /// <summary>
        /// _want means the dialog should be showing. _sync is raised while code writes into the
        /// boxes, so their Changed handlers do not echo programmatic text back into the native
        /// fields.
        /// </summary>
        private bool _want, _sync;
        /// <summary>
        /// Loc.Stamp at the last relocalize; null forces the next shown Tick to re-read every
        /// label.
        /// </summary>
        private string _lang;

        /// <summary>
        /// Only reflects _want, so a dialog that is still finishing Show(false) counts as gone for
        /// Covered.
        /// </summary>
        public bool Shows => _want;

        /// <summary>
        /// The layout runs top-down with y growing downward: heading, name box, tip, seed heading,
        /// then seed box plus dice button. The footer button follows.
        /// </summary>
        public WorldDialog(FejdStartup f, RectTransform parent)
        {
            _f = f;
            _dlg = new LanlaNia.Components.Dialog(parent, "newWorld", W, 300f, Cancel, noPanel: true);
            _dlg.PadManual = true;

            float y = _dlg.ContentTop;
            float w = _dlg.InnerW;

            _lName = Head(_dlg.Panel, "ln", y, w);

            y += 24f;
            _name = new SearchBox(_dlg.Panel, "name", w);
            _name.Root.anchoredPosition = new Vector2(28f, -y);
            _name.Root.gameObject.SetActive(true);
            _name.Mimic(_f.m_newWorldName);
            // Each user edit is copied straight into the native name input unless _sync is set; a
            // null value becomes "".
            _name.Changed += v => { if (!_sync && _f.m_newWorldName) _f.m_newWorldName.text = v ?? ""; };

            // Just under the name row, not pinned to the bottom: this dialog has
            // nothing further down to reach for, so the tip belongs with its field.
            y += 38f;
            _tip = Ui.Text(Ui.TL(_dlg.Panel, "tip", 30f, y, w, 18f),
                           TextStyle.Medium(13f, Palette.Blood));

            y += 30f;
            _lSeed = Head(_dlg.Panel, "ls", y, w);

            const float dice = 36f;
            y += 24f;
            _seed = new SearchBox(_dlg.Panel, "seed", w - dice - 10f);
            _seed.Root.anchoredPosition = new Vector2(28f, -y);
            _seed.Root.gameObject.SetActive(true);
            _seed.Mimic(_f.m_newWorldSeed);
            _seed.Changed += v => { if (!_sync && _f.m_newWorldSeed) _f.m_newWorldSeed.text = v ?? ""; };

            // Created with the "reset" icon, which is then swapped for a die below; if either
            // lookup fails, the reset icon stays.
            _dice = new Tb(_dlg.Panel, "dice", "reset", Random, tip: null, onRight: null);
            _dice.SetLabel(null);
            _dice.Root.sizeDelta = new Vector2(dice, dice);
            // Right-aligned with the seed box's end, 2 px higher so the 36 px square lines up with
            // the box.
            _dice.Root.anchoredPosition = new Vector2(28f + w - dice, -(y - 2f));
            // The seed button draws a die.
            var glyph = _dice.Root.Find("i") as RectTransform;
            var die = Phosphor.Get("dice-five");
            if (glyph && die) { glyph.GetComponent<Image>().sprite = die; glyph.sizeDelta = new Vector2(20f, 20f); }

            y += 32f;
            _done = new GoldButton(_dlg.Panel, "done", 160f, Done);
            // Height is the content bottom plus the footer band (18 + 6 + 50 + 28).
            _dlg.SetSize(W, y + 18f + 6f + 50f + 28f);
        }

        private void Random()
        {
            // Writes the new seed to the native field first, then mirrors it under _sync so
            // Changed does not write it a second time.
            string s = World.GenerateSeed();
            if (_f.m_newWorldSeed) _f.m_newWorldSeed.text = s;
            _sync = true; _seed.SetText(s); _sync = false;
        }

        /// <summary>
        /// Forwards only when the native Create button is interactable.
        /// </summary>
        private void Done() { if (_f.m_newWorldDone && _f.m_newWorldDone.interactable) Press(_f.m_newWorldDone); }

        private void Cancel()
        {
            // Backs out through the native handler only while the native panel is really open, so
            // a late cancel does nothing.
            if (_f.m_createWorldPanel && _f.m_createWorldPanel.activeInHierarchy) _f.OnNewWorldBack();
        }

        /// <summary>
        /// Clearing _lang makes the next Tick relocalize. The boxes are seeded from the native
        /// fields under _sync, so opening never writes back.
        /// </summary>
        private void Open()
        {
            _want = true; _lang = null;
            _sync = true;
            _name.SetText(_f.m_newWorldName ? _f.m_newWorldName.text : "");
            _seed.SetText(_f.m_newWorldSeed ? _f.m_newWorldSeed.text : "");
            _sync = false;
            _name.Focus();
        }

        private void Relocalize()
        {
            // Labels are read from named children of the native panel; any that are missing fall
            // back to "" (or Loc.Cancel for the cancel text).
            var panel = _f.m_createWorldPanel.transform.Find("panel");
            _lang = Loc.Stamp;
            _dlg.SetTitle(panel && panel.Find("topic") ? TextOf(panel.Find("topic")) : "",
                          panel && panel.Find("Cancel") ? TextOf(panel.Find("Cancel")) : Loc.Cancel);
            _lName.text = panel && panel.Find("name") ? TextOf(panel.Find("name")).ToUpperInvariant() : "";
            _lSeed.text = panel && panel.Find("seed") ? TextOf(panel.Find("seed")).ToUpperInvariant() : "";

            var ph = _f.m_newWorldName ? _f.m_newWorldName.placeholder as TMP_Text : null;
            _name.SetPlaceholder(ph ? ph.text : "");

            string label = TextOf(_f.m_newWorldDone);
            _done.SetLabel(label);
            // Width is the label plus 72 px of padding, never under 140. For example, a 100 px
            // label gives 172.
            _done.SetWidth(Mathf.Max(140f, Ui.Measure(_done.Text, label).x + 72f));
            _dlg.LayoutFooter(_done);
        }

        // ---- frame ----------------------------------------------------------

        public bool Tick(bool drive)
        {
            // Order matters here. First decide open or closed, then let the dialog show or hide,
            // then relocalize while it is shown, and only while wanted mirror state and handle
            // Enter.
            var panel = _f.m_createWorldPanel;
            bool vis = panel && panel.activeInHierarchy;
            bool raise = false;

            if (vis && drive && !_want) { Open(); raise = true; }
            // Closes when the native panel disappears or driving stops, for example when a gamepad
            // becomes active.
            if (_want && (!vis || !drive)) _want = false;

            _dlg.Show(_want);
            _dlg.Tick();
            // Relocalization can still run while the dialog is shown but no longer wanted;
            // mirroring and Enter cannot.
            if (!_dlg.Shown) return raise;
            if (_lang != Loc.Stamp) Relocalize();
            if (!_want) return raise;

            var tip = panel.transform.Find("panel/name_tip");
            // The native hint text is copied only while that hint is active; otherwise the tip is
            // cleared.
            string msg = tip && tip.gameObject.activeInHierarchy ? TextOf(tip) : "";
            if (_tip.text != msg) _tip.text = msg;

            // The native Create button's interactable state decides both the tip colour (Ash when
            // allowed, Blood otherwise) and whether our button is enabled.
            bool ok = _f.m_newWorldDone && _f.m_newWorldDone.interactable;
            _tip.color = ok ? Palette.Ash : Palette.Blood;
            _done.SetEnabled(ok);

            _name.Tick(true);
            _seed.Tick(true);

            // Native-side changes are pulled in only when the box is unfocused, so they never
            // overwrite text the user is typing.
            if (_f.m_newWorldName && !_name.Focused && _name.Text != _f.m_newWorldName.text)
            { _sync = true; _name.SetText(_f.m_newWorldName.text); _sync = false; }
            if (_f.m_newWorldSeed && !_seed.Focused && _seed.Text != _f.m_newWorldSeed.text)
            { _sync = true; _seed.SetText(_f.m_newWorldSeed.text); _sync = false; }

            // Enter goes through Done, which still checks the native button.
            if (Enter()) Done();
            return raise;
        }
    }

    // ---- Add server ---------------------------------------------------------

    private sealed class AddServerDialog
    {
        private const float W = 560f;

        private readonly FejdStartup _f;
        private readonly LanlaNia.Components.Dialog _dlg;
        private readonly SearchBox _field;
        private readonly GoldButton _add;

        /// <summary>
        /// Cached ServerListGui; Servers() searches again on each call until one is found.
        /// </summary>
        private ServerListGui _sg;
        private bool _want, _sync;
        private string _lang, _addLabel;

        public bool Shows => _want;

        public AddServerDialog(FejdStartup f, RectTransform parent)
        {
            _f = f;
            _dlg = new LanlaNia.Components.Dialog(parent, "addServer", W, 200, Cancel, noPanel: true);
            _dlg.PadManual = true;

            float y = _dlg.ContentTop + 4f;
            _field = new SearchBox(_dlg.Panel, "addr", _dlg.InnerW);
            _field.Root.anchoredPosition = new Vector2(28f, -y);
            _field.Root.gameObject.SetActive(true);
            // Typed text goes to the native address input unless _sync is set or the list GUI is
            // not found yet.
            _field.Changed += v => { var sg = Servers(); if (!_sync && sg && sg.m_addServerTextInput) sg.m_addServerTextInput.text = v ?? ""; };

            y += 32f;
            _add = new GoldButton(_dlg.Panel, "add", 180f, Add);
            _dlg.SetSize(W, y + 18f + 6f + 50f + 28f);
        }

        /// <summary>
        /// Searches the start panel, including inactive children, and caches the result.
        /// </summary>
        private ServerListGui Servers() =>
            _sg ? _sg : (_sg = _f.m_startGamePanel.GetComponentInChildren<ServerListGui>(true));

        /// <summary>
        /// Add and Cancel go through Press, so they do nothing while the native buttons are
        /// inactive or disabled.
        /// </summary>
        private void Add() { var sg = Servers(); if (sg) Press(sg.m_addServerConfirmButton); }

        private void Cancel()
        {
            var sg = Servers();
            if (sg && sg.m_addServerPanel && sg.m_addServerPanel.activeInHierarchy) Press(sg.m_addServerCancelButton);
        }

        public bool Tick(bool drive)
        {
            var sg = Servers();
            var panel = sg ? sg.m_addServerPanel : null;
            bool vis = panel && panel.activeInHierarchy;
            bool raise = false;

            // The native panel is hidden whenever driving is on, even before the dialog opens, so
            // it never flashes into view.
            Hide(panel, drive);

            if (vis && drive && !_want)
            {
                _want = true; _lang = null;
                _sync = true;
                // Seeds the box under _sync and only then mirrors the native input, so opening
                // never writes back.
                _field.SetText(sg.m_addServerTextInput ? sg.m_addServerTextInput.text : "");
                _sync = false;
                _field.Mimic(sg.m_addServerTextInput);
                _field.Focus();
                raise = true;
            }
            if (_want && (!vis || !drive)) _want = false;

            _dlg.Show(_want);
            _dlg.Tick();
            // Without the list GUI there is nothing to mirror, so the dialog only animates.
            if (!_dlg.Shown || !sg) return raise;

            if (_lang != Loc.Stamp)
            {
                _lang = Loc.Stamp;
                var title = panel ? panel.transform.Find("panel/Text") : null;
                _dlg.SetTitle(title ? TextOf(title) : "", TextOf(sg.m_addServerCancelButton));
                var ph = sg.m_addServerTextInput ? sg.m_addServerTextInput.placeholder as TMP_Text : null;
                _field.SetPlaceholder(ph ? ph.text : "");
                // Clearing _addLabel makes the footer button relabel and relayout after a language
                // change.
                _addLabel = null;
            }
            if (!_want) return raise;

            // The native confirm label is read every frame, but the button is resized and the
            // footer relaid only when that text changes.
            string add = TextOf(sg.m_addServerConfirmButton);
            if (add != _addLabel)
            {
                _addLabel = add;
                _add.SetLabel(add);
                _add.SetWidth(Mathf.Max(160f, Ui.Measure(_add.Text, add).x + 72f));
                _dlg.LayoutFooter(_add);
            }
            _add.SetEnabled(sg.m_addServerConfirmButton && sg.m_addServerConfirmButton.interactable);

            _field.Tick(false);
            // Native edits show up only while our field is unfocused.
            if (sg.m_addServerTextInput && !_field.Focused && _field.Text != sg.m_addServerTextInput.text)
            { _sync = true; _field.SetText(sg.m_addServerTextInput.text); _sync = false; }
            if (Enter()) Add();
            return raise;
        }
    }

    // ---- Modifiers -----------------------------------------------------------

    private sealed class ModifiersDialog
    {
        private const float W = 720f;
        /// <summary>
        /// Row heights used by Layout to stack presets, sliders and toggle pairs.
        /// </summary>
        private const float PresetH = 40f, RowH = 40f;
        private const float ToggleH = 34f;
        private const float HintH = 78f;

        private readonly FejdStartup _f;
        private readonly LanlaNia.Components.Dialog _dlg;
        private readonly GoldButton _done;
        private readonly SectionHead _hPresets, _hCustom;
        private readonly TextMeshProUGUI _hint;
        private readonly RectTransform _hintCard;

        private readonly List<SliderRow> _sliders = new(6);
        private readonly List<ToggleRow> _toggles = new(8);
        private readonly List<PresetCell> _presets = new(8);
        /// <summary>
        /// These read the game's private fields by name; each name has to match the field on the
        /// native type.
        /// </summary>
        private static readonly AccessTools.FieldRef<KeySlider, Slider> SliderOf = AccessTools.FieldRefAccess<KeySlider, Slider>("m_slider");
        private static readonly AccessTools.FieldRef<KeyToggle, Toggle> ToggleOf = AccessTools.FieldRefAccess<KeyToggle, Toggle>("m_toggle");
        private static readonly AccessTools.FieldRef<KeyButton, Button> ButtonOf = AccessTools.FieldRefAccess<KeyButton, Button>("m_button");
        private static readonly AccessTools.FieldRef<ServerOptionsGUI, WorldPresets> PresetOf = AccessTools.FieldRefAccess<ServerOptionsGUI, WorldPresets>("m_preset");

        /// <summary>
        /// _built makes Build run on the first open only, so native controls added later get no
        /// row.
        /// </summary>
        private bool _built, _want;
        /// <summary>
        /// _shownHint is the last text written to the hint card; null forces a rewrite.
        /// </summary>
        private string _lang, _shownHint;

        public bool Shows => _want;

        public ModifiersDialog(FejdStartup f, RectTransform parent)
        {
            _f = f;
            _dlg = new LanlaNia.Components.Dialog(parent, "modifiers", W, 600, Cancel, noPanel: true);
            _dlg.PadManual = true;

            _hPresets = new SectionHead(_dlg.Panel, "hp", _dlg.InnerW);
            _hCustom  = new SectionHead(_dlg.Panel, "hc", _dlg.InnerW);

            _hintCard = Ui.TL(_dlg.Panel, "hint", 28f, 0, _dlg.InnerW, HintH);
            Ui.Img(_hintCard, null, Palette.Rgba(0, 0, 0, 0.28f));
            _hint = Ui.Text(Ui.Stretch(_hintCard, "t", 10), TextStyle.Medium(14f, Palette.Linen), TextAlignmentOptions.TopLeft);
            _hint.rectTransform.offsetMin = new Vector2(14, 8);
            _hint.rectTransform.offsetMax = new Vector2(-14, -8);
            _hint.textWrappingMode = TextWrappingModes.Normal;
            _hint.overflowMode = TextOverflowModes.Ellipsis;
            _hint.richText = true;

            _done = new GoldButton(_dlg.Panel, "done", 160f, Done);
        }

        private ServerOptionsGUI Gui => _f.m_serverOptions;

        /// <summary>
        /// Prefers the native Done button; if it or its Button component is missing, the handler is
        /// called directly.
        /// </summary>
        private void Done()
        {
            var b = Gui && Gui.m_doneButton ? Gui.m_doneButton.GetComponent<Button>() : null;
            if (b) Press(b);
            else _f.OnServerOptionsDone();
        }

        private void Cancel()
        {
            // Cancels through the native handler only while the options GUI is active.
            if (Gui && Gui.gameObject.activeInHierarchy) _f.OnServerOptionsCancel();
        }

        /// <summary>
        /// Fires the native control's pointer-enter with a null event so its own hover behaviour
        /// runs. Sync then copies m_toolTipText into the hint card each frame.
        /// </summary>
        private void Hover(Component src)
        {
            if (src is KeySlider s) s.OnPointerEnter(null);
            else if (src is KeyToggle t) t.OnPointerEnter(null);
            else if (src is KeyButton b) b.OnPointerEnter(null);
        }

        /// <summary>
        /// Reuses an existing handler and adds listeners with +=, so handlers already on the row
        /// are kept.
        /// </summary>
        private static void HoverOn(RectTransform rt, Action enter, Action exit = null)
        {
            var h = rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter += _ => enter();
            if (exit != null) h.m_onPointerExit += _ => exit();
        }

        // One preset button. Its backer sprite is set every sync, so the selected
        // cell keeps the hover art.
        private sealed class PresetCell
        {
            public KeyButton Src;
            public RectTransform Root;
            public Image Bg;
            public TextMeshProUGUI Text;
            public bool Hover;
        }

        private sealed class SliderRow
        {
            public KeySlider Src;
            public Slider Slider;
            public TextMeshProUGUI Name, Value;
            public SliderBar Bar;
            public bool Sync;
        }

        private sealed class ToggleRow
        {
            public KeyToggle Src;
            public Toggle Toggle;
            public SwitchBox Box;
            public TextMeshProUGUI Name;
        }

        /// <summary>
        /// One pass over the native controls. Presets include inactive buttons, while sliders and
        /// toggles take only active ones under m_modifiersRoot.
        /// </summary>
        private void Build()
        {
            _built = true;
            var g = Gui;

            // -- Presets: clicking a cell presses the game's own button.
            foreach (var src in g.m_presetsRoot ? g.m_presetsRoot.GetComponentsInChildren<KeyButton>(true) : new KeyButton[0])
            {
                var c = new PresetCell { Src = src };
                c.Root = Ui.TL(_dlg.Panel, "p_" + src.name, 0, 0, 100, PresetH);
                c.Bg = Ui.Skinned(c.Root, Skin.Sliced(40, Styles.Tb, Styles.TbHover.Pad), Styles.TbHover.Pad);
                // A clear image makes the whole cell a raycast target, so hover and clicks
                // register across it, not just on the text.
                Ui.Img(c.Root, null, Palette.Clear).raycastTarget = true;
                c.Text = Ui.Text(Ui.Stretch(c.Root, "t"), TextStyle.Medium(15f, Palette.Parchment), TextAlignmentOptions.Center);
                c.Text.textWrappingMode = TextWrappingModes.NoWrap;
                var h = c.Root.gameObject.AddComponent<UIInputHandler>();
                h.m_onPointerEnter += _ => { c.Hover = true; Hover(c.Src); };
                h.m_onPointerExit += _ => c.Hover = false;
                // Assigned rather than added, so this is the cell's only click action.
                h.m_onLeftClick = _ => { Click.Play(); Press(ButtonOf(c.Src)); };
                _presets.Add(c);
            }

            // -- Custom world: sliders and toggles live under two parents only
            var root = g.m_modifiersRoot ? g.m_modifiersRoot.transform : null;
            if (root == null) return;

            foreach (var src in root.GetComponentsInChildren<KeySlider>(false))
            {
                var s = SliderOf(src);
                // Skips a KeySlider whose private slider field is empty.
                if (s == null) continue;

                var row = Ui.TL(_dlg.Panel, "s_" + src.transform.parent.name, 28f, 0, _dlg.InnerW, RowH);
                Ui.Img(row, null, Palette.Clear).raycastTarget = true;
                var r = new SliderRow { Src = src, Slider = s };
                r.Name  = Ui.Text(Ui.TL(row, "n", 0, 0, 200, RowH), TextStyle.Medium(16f, Palette.Parchment));
                r.Name.textWrappingMode = TextWrappingModes.NoWrap;
                r.Name.overflowMode = TextOverflowModes.Ellipsis;
                r.Value = Ui.Text(Ui.TL(row, "v", _dlg.InnerW - 170, 0, 170, RowH), TextStyle.Medium(15f, Palette.Gold), TextAlignmentOptions.Right);
                r.Value.textWrappingMode = TextWrappingModes.NoWrap;
                // The ornament between them gives the value an anchor, so the odd
                // label length can no longer orphan it at the far edge.
                r.Bar = new SliderBar(row, "bar", _dlg.InnerW - 210 - 190, s.minValue, s.maxValue,
                    v => { if (r.Sync) return; float snapped = Mathf.Round(v); Hover(r.Src); if (r.Slider.value != snapped) r.Slider.value = snapped; });
                // The bar spans from x 210 to 190 px short of the right edge, between the name and
                // value columns.
                Ui.Place(r.Bar.Root, 0, 1, 210, -9f, _dlg.InnerW - 210 - 190, 22);
                HoverOn(row, () => Hover(r.Src));
                _sliders.Add(r);
            }

            foreach (var src in root.GetComponentsInChildren<KeyToggle>(false))
            {
                var t = ToggleOf(src);
                if (t == null) continue;

                var row = Ui.TL(_dlg.Panel, "t_" + src.name, 0, 0, 300, ToggleH);
                Ui.Img(row, null, Palette.Clear).raycastTarget = true;
                var r = new ToggleRow { Src = src, Toggle = t };
                // Writes isOn only when it differs, after firing hover so the tooltip follows.
                r.Box = new SwitchBox(row, "sw", v => { Hover(r.Src); if (r.Toggle.isOn != v) r.Toggle.isOn = v; });
                Ui.Place(r.Box.Root, 0, 1, 0, -6f, 40, 22);
                r.Name = Ui.Text(Ui.TL(row, "n", 52, 0, 248, ToggleH), TextStyle.Medium(15f, Palette.Parchment));
                r.Name.textWrappingMode = TextWrappingModes.NoWrap;
                r.Name.overflowMode = TextOverflowModes.Ellipsis;
                HoverOn(row, () => Hover(r.Src));
                _toggles.Add(r);
            }
        }

        /// <summary>
        /// Runs on first open and after each language change. It places every built control
        /// top-down and sets the dialog size from the final y.
        /// </summary>
        private void Layout()
        {
            float w = _dlg.InnerW;
            float y = _dlg.ContentTop;
            var g   = Gui;

            _hPresets.Place(y, Upper(g.m_presetsRoot ? g.m_presetsRoot.transform.Find("Presets Text") : null));
            y += 28f;

            // The default preset gets its own centred row below the others.
            var normal = new List<PresetCell>(8);
            PresetCell custom = null;
            foreach (var c in _presets)
            {
                c.Text.text = TextOf(c.Src);
                // Set aside so it gets its own centred row below the grid.
                if (c.Src.m_preset == WorldPresets.Default) custom = c;
                else normal.Add(c);
            }

            const float gap = 10f;
            // Three columns with 10 px gaps: w 664 gives (664 - 20) / 3 ≈ 214.7 per cell. Index 4
            // lands in column 1 of row 1.
            float nw = (w - gap * 2f) / 3f;
            for (int i = 0; i < normal.Count; i++)
            {
                var b = normal[i];
                b.Root.sizeDelta = new Vector2(nw, PresetH);
                b.Root.anchoredPosition = new Vector2(28f + (i % 3) * (nw + gap), -(y + (i / 3) * (PresetH + gap)));
            }
            // (n + 2) / 3 is the number of rows rounded up: 5 presets take 2 rows, and none take
            // 0.
            y += ((normal.Count + 2) / 3) * (PresetH + gap);

            if (custom != null)
            {
                // Sized to its label plus 60 px, at least 180, and centred within w.
                custom.Root.sizeDelta = new Vector2(Mathf.Max(180f, Ui.Measure(custom.Text, custom.Text.text).x + 60f), PresetH);
                custom.Root.anchoredPosition = new Vector2(28f + (w - custom.Root.sizeDelta.x) * .5f, -y);
                y += PresetH + gap;
            }

            y += 12f;   // The next band opens with its own rule, and then the header.

            _hCustom.Place(y, Upper(g.m_modifiersRoot ? g.m_modifiersRoot.transform.Find("Customize Text") : null));
            y += 28f;

            foreach (var r in _sliders)
            {
                var p = r.Name.rectTransform;
                // The row node is the name text's parent, so moving it moves the bar and value
                // too.
                p.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(28f, -y);
                var label = r.Src.transform.parent.Find("label");
                // Falls back to the parent object's name when there is no "label" child.
                r.Name.text = label ? TextOf(label) : r.Src.transform.parent.name;
                y += RowH;
            }
            y += 8f;

            // Toggles pair up, two to a row.
            float half = (w - gap * 2f) / 2f;
            for (int i = 0; i < _toggles.Count; i++)
            {
                var r = _toggles[i];
                var p = (RectTransform)r.Name.rectTransform.parent;
                p.sizeDelta = new Vector2(half, ToggleH);
                p.anchoredPosition = new Vector2(28f + (i % 2) * (half + gap * 2f), -(y + (i / 2) * ToggleH));
                r.Name.rectTransform.sizeDelta = new Vector2(half - 40 - 12, ToggleH);
                var label = r.Src.transform.Find("Label");
                r.Name.text = label ? TextOf(label) : r.Src.name;
            }
            // Rows are rounded up, so an odd toggle still gets its own row.
            y += Mathf.Ceil(_toggles.Count / 2f) * ToggleH + 14f;

            _hintCard.anchoredPosition = new Vector2(28f, -y);
            y += HintH;

            var topic = g.transform.Find("panel/topic");
            var cancel = g.transform.Find("panel/Cancel");
            _dlg.SetSize(W, y + 18f + 50f + 28f);
            _dlg.SetTitle(topic ? TextOf(topic) : "", cancel ? TextOf(cancel) : Loc.Cancel);
            string done = g.m_doneButton ? TextOf(g.m_doneButton.transform) : "";
            _done.SetLabel(done);
            _done.SetWidth(Mathf.Max(140f, Ui.Measure(_done.Text, done).x + 72f));
            _dlg.LayoutFooter(_done);
        }

        private static string Upper(Transform t) => t ? TextOf(t).ToUpperInvariant() : "";

        /// <summary>
        /// Runs every frame while shown. It repaints presets from the live native preset, pushes
        /// native slider and toggle values into the copies, and refreshes the hint.
        /// </summary>
        private void Sync()
        {
            var g  = Gui;

            var preset = PresetOf(g);
            foreach (var c in _presets)
            {
                // Default never shows as selected, because it has its own row.
                bool sel = c.Src.m_preset == preset && preset != WorldPresets.Default;
                c.Bg.sprite = Skin.Sliced(40, sel || c.Hover ? Styles.TbHover : Styles.Tb, Styles.TbHover.Pad);
                c.Text.color = sel ? Palette.Gold : c.Hover ? Palette.Linen : Palette.Parchment;
            }

            foreach (var r in _sliders)
            {
                r.Sync = true;
                // The 0.01 tolerance avoids re-setting a bar that already matches; r.Sync blocks
                // the bar's callback during the write.
                if (Mathf.Abs(r.Bar.Value - r.Slider.value) > 0.01f) r.Bar.Set(r.Slider.value);
                r.Sync = false;
                var v = r.Src.transform.parent.Find("value_label");
                string text = v ? TextOf(v) : "";
                if (r.Value.text != text) r.Value.text = text;
            }

            foreach (var r in _toggles)
            {
                r.Box.Set(r.Toggle.isOn, false);
                r.Box.SetEnabled(r.Toggle.interactable);
                r.Box.Tick();
            }

            string tip = g.m_toolTipText ? g.m_toolTipText.text : "";
            // With no native tooltip, the localized fallback hint is shown in Ash through a
            // rich-text colour tag.
            if (string.IsNullOrEmpty(tip)) tip = "<color=#" + ColorUtility.ToHtmlStringRGB(Palette.Ash) + ">" + Loc.MenuModifiersHint + "</color>";
            if (tip != _shownHint) { _shownHint = tip; _hint.text = tip; }
        }

        // ---- frame ----------------------------------------------------------

        public bool Tick(bool drive)
        {
            var g  = Gui;
            bool vis = g && g.gameObject.activeInHierarchy;
            bool raise = false;

            if (vis && drive && !_want)
            {
                if (!_built) Build();
                // Clears the native tooltip on open so an older hover text is not shown in the
                // hint card.
                if (g.m_toolTipText) g.m_toolTipText.text = "";
                _want = true; _lang = null; _shownHint = null;
                raise = true;
            }
            if (_want && (!vis || !drive)) _want = false;

            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown || !_want) return raise;

            // Layout is costly and language-dependent, so it runs only when the stamp changes;
            // Sync runs every frame.
            if (_lang != Loc.Stamp) { _lang = Loc.Stamp; Layout(); }
            Sync();
            if (Enter()) Done();
            return raise;
        }
    }

    // ---- Manage Saves -------------------------------------------------------

    private sealed class Row
    {
        /// <summary>
        /// Pooled list row. Rows are created on demand and reused, and extras are deactivated
        /// instead of destroyed.
        /// </summary>
        public RectTransform Root;
        public Image Tint, Bar, Source, Arrow;
        public TextMeshProUGUI Name, Size, Count, Date;
        public Button Src, ArrowSrc;
        public bool Hover, On, Sub, Open;
    }

    /// <summary>
    /// Flat snapshot of one native entry, either a world (Sub false) or one of its backups (Sub
    /// true).
    /// </summary>
    private struct Item { public Transform T; public bool Sub, Open, On; public Button Src, Arrow; }

    private static readonly AccessTools.FieldRef<ManageSavesMenu, Button>      BackRef    = AccessTools.FieldRefAccess<ManageSavesMenu, Button>("backButton");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, Button>      RemoveRef  = AccessTools.FieldRefAccess<ManageSavesMenu, Button>("removeButton");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, Button>      MoveRef    = AccessTools.FieldRefAccess<ManageSavesMenu, Button>("moveButton");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, Button>      ActionRef  = AccessTools.FieldRefAccess<ManageSavesMenu, Button>("actionButton");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, TMP_Text>    UsedRef    = AccessTools.FieldRefAccess<ManageSavesMenu, TMP_Text>("storageUsed");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, RectTransform> ListRef  = AccessTools.FieldRefAccess<ManageSavesMenu, RectTransform>("listRoot");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, TabHandler>  TabsRef    = AccessTools.FieldRefAccess<ManageSavesMenu, TabHandler>("tabHandler");
    private static readonly AccessTools.FieldRef<ManageSavesMenu, GameObject>  WaitRef    = AccessTools.FieldRefAccess<ManageSavesMenu, GameObject>("pleaseWait");
    // The world's own button; its backups are further children of the element.
    private static readonly AccessTools.FieldRef<ManageSavesMenuElement, Button> PrimaryRef = AccessTools.FieldRefAccess<ManageSavesMenuElement, Button>("primaryElement");
    private static readonly AccessTools.FieldRef<ManageSavesMenuElement, Button> ArrowRef   = AccessTools.FieldRefAccess<ManageSavesMenuElement, Button>("arrow");

    private sealed class SavesDialog
    {
        /// <summary>
        /// ListTop is the list's top offset inside the panel, below the tab row.
        /// </summary>
        private const float W = 860f, H = 680f;
        private const float RowH = 40f, SubH = 32f;
        private const float ListTop = 128f;

        private readonly ManageSavesMenu _m;
        private readonly LanlaNia.Components.Dialog _dlg;
        private readonly ScrollBox _list;
        private readonly TextMeshProUGUI _used, _wait, _empty;
        private readonly RectTransform _barHost, _barFill;
        private readonly Tb _move, _remove;
        private readonly GoldButton _action;

        private readonly MenuRow[] _tabs = new MenuRow[2];
        private readonly List<Row> _rows = new(32);
        private readonly List<Item> _items = new(32);
        private readonly float _listW;
        private readonly CanvasGroup _listG;

        private bool _want;
        /// <summary>
        /// _key is the signature of the last rendered listing; null forces Refresh to rebuild.
        /// _actionLabel is the last action text laid out in the footer.
        /// </summary>
        private string _lang, _key, _actionLabel;
        /// <summary>
        /// Unscaled time of the next throttled refresh.
        /// </summary>
        private float _next;

        public SavesDialog(ManageSavesMenu m, RectTransform parent)
        {
            _m = m;
            _dlg = new LanlaNia.Components.Dialog(parent, "saves", W, H, Back, noPanel: true);
            _dlg.PadManual = true;
            _dlg.FooterRight = true;

            for (int i = 0; i < _tabs.Length; i++)
            {
                // A fresh copy for each iteration, because a for-loop variable is shared by every
                // lambda created in the loop.
                int idx = i;
                _tabs[i] = new MenuRow(_dlg.Panel, "tab" + i, () => Tab(idx), line: true);
            }

            // 14 px narrower than the content, which leaves room for the scrollbar.
            _listW = _dlg.InnerW - 14f;
            _list = new ScrollBox(_dlg.Panel, "list", _listW, 402, RowH * 2f);
            _list.Place(28f, ListTop, _listW, 402, barGap: 8f);

            _empty = Ui.Text(Ui.TL(_dlg.Panel, "empty", 28f, 168f, _dlg.InnerW, 30f),
                             TextStyle.Medium(16f, Palette.Ash), TextAlignmentOptions.Center);

            // The game's wait overlay becomes the brass display title of this dialog
            // while the listing rebuilds.
            _wait = Ui.Text(Ui.TL(_dlg.Panel, "wait", 28f, H * .5f - 26f, _dlg.InnerW, 30f),
                            TextStyle.Display(20f, Palette.Gold, 4f), TextAlignmentOptions.Center);
            // Used to dim the list while the native wait overlay is up.
            _listG = _list.Root.gameObject.GetComponent<CanvasGroup>() ?? _list.Root.gameObject.AddComponent<CanvasGroup>();

            // Storage use, with a gauge filled from the percentage in the game's text.
            float across = 554f;
            _used = Ui.Text(Ui.TL(_dlg.Panel, "used", 28f, across - 2f, 360, 24f),
                            TextStyle.Medium(14f, Palette.Linen));
            _barHost = Ui.TL(_dlg.Panel, "bar", 28f + 370, across + 6f, _dlg.InnerW - 370f, 10);
            Ui.Img(_barHost, null, Palette.Rgba(0, 0, 0, .45f));
            _barFill = Ui.Place(Ui.Node(_barHost, "fill"), 0, .5f, 0, 0, 0, 10);
            _barFill.pivot = new Vector2(0, .5f);
            Ui.Img(_barFill, null, Palette.Gold);

            // All three buttons forward through Press, so native disabled states apply.
            _move   = new Tb(_dlg.Panel, "move", "save", () => Press(MoveRef(_m)), null, null);
            _remove = new Tb(_dlg.Panel, "remove", "trash", () => Press(RemoveRef(_m)), null, null);
            _action = new GoldButton(_dlg.Panel, "action", 200f, () => Press(ActionRef(_m)));
        }

        private void Back() { if (_m && _m.IsVisible()) Press(BackRef(_m)); }

        private void Tab(int i)
        {
            var h = TabsRef(_m);
            // Ignores indices past the native tab count; the handler is called as SetActiveTab(i,
            // false, true).
            if (h != null && i < h.m_tabs.Count) h.SetActiveTab(i, false, true);
        }

        private void Relocalize()
        {
            _lang = Loc.Stamp;
            var t = _m.transform.Find("Panel/topic");
            _dlg.SetTitle(t ? TextOf(t) : "", TextOf(BackRef(_m)));
            // Clearing _key makes the next Refresh rewrite every row in the new language.
            _key = null;
        }

        private void Footer()
        {
            string action = TextOf(ActionRef(_m));
            _move.SetLabel(TextOf(MoveRef(_m)));
            _remove.SetLabel(TextOf(RemoveRef(_m)));

            // Move and Remove are right-aligned on the row at the content top, with a 10 px gap
            // between them. The action button is relaid only when its label changes.
            float across = _dlg.ContentTop - 2f;
            float right  = 28f + _dlg.InnerW;
            _remove.Root.anchoredPosition = new Vector2(right - _remove.Root.sizeDelta.x, -across);
            _move.Root.anchoredPosition   = new Vector2(right - _remove.Root.sizeDelta.x - 10f - _move.Root.sizeDelta.x, -across);

            if (action == _actionLabel) return;
            _actionLabel = action;
            _action.SetLabel(action);
            _action.SetWidth(Mathf.Max(160f, Ui.Measure(_action.Text, action).x + 72f));
            _dlg.LayoutFooter(_action, 16f);
        }

        /// <summary>
        /// i only names the node. Rows stay in the pool for the dialog's lifetime.
        /// </summary>
        private Row Make(int i)
        {
            var r = new Row();
            r.Root = Ui.TL(_list.Content, "r" + i, 0, 0, _listW, RowH);
            r.Tint = Ui.Img(r.Root, null, Palette.Clear);
            r.Tint.raycastTarget = true;

            var bar = Ui.Place(Ui.Node(r.Root, "bar"), 0, .5f, 0, 0, 3, 26);
            r.Bar = Ui.Img(bar, null, Palette.Gold);
            r.Bar.raycastTarget = false;

            // A hairline along each row.
            Ui.Img(Ui.Place(Ui.Node(r.Root, "sep"), .5f, 0, 0, 0, _listW - 24, 1), null, Palette.Rgba(214, 178, 110, .12f)).raycastTarget = false;

            // The arrow owns a clickable cell of its own, so it can be pressed and
            // read as a button instead of a decorative glyph.
            var arrow = Ui.Place(Ui.Node(r.Root, "arrow"), 0, .5f, 8, 0, 26, 26);
            Ui.Img(arrow, null, Palette.Clear).raycastTarget = true;
            r.Arrow = Ui.Icon(arrow, "i", Icons.Get("chevr"), Palette.Brass, .5f, .5f, 0, 0, 14);
            r.Arrow.preserveAspect = true;
            var ah = arrow.gameObject.AddComponent<UIInputHandler>();
            var rr = r;
            // Reads ArrowSrc when clicked, so a reused row always presses its current item's
            // arrow.
            ah.m_onLeftClick = _ => { Click.Play(); Press(rr.ArrowSrc); };

            r.Name = Cell(r.Root, "n", RowH, 300, TextStyle.Medium(17f, Palette.Parchment), TextAlignmentOptions.Left);
            r.Size = Cell(r.Root, "s", 330, 150, TextStyle.Medium(13f, Palette.Linen), TextAlignmentOptions.Right);
            r.Count = Cell(r.Root, "c", 490, 110, TextStyle.Medium(13f, Palette.Linen), TextAlignmentOptions.Right);
            r.Date = Cell(r.Root, "d", 600, 146, TextStyle.Medium(13f, Palette.Linen), TextAlignmentOptions.Right);
            r.Size.textWrappingMode = TextWrappingModes.Normal;

            // The save's source icon, at the right edge of the row.
            r.Source = Ui.Icon(r.Root, "src", null, Palette.Rgba(169, 156, 134, .85f), 1f, .5f, -20, 0, 20);
            r.Source.preserveAspect = true;

            var h = r.Root.gameObject.AddComponent<UIInputHandler>();
            // Assigned rather than added; this handler belongs to the row alone.
            h.m_onPointerEnter = _ => r.Hover = true;
            h.m_onPointerExit = _ => r.Hover = false;
            h.m_onLeftClick = _ => { Click.Play(); Press(rr.Src); };
            return r;
        }

        private static TextMeshProUGUI Cell(RectTransform parent, string name, float x, float w,
            TextStyle style, TextAlignmentOptions align)
        {
            // Left-centre pivot, so x is the cell's left edge within the row.
            var node = Ui.Place(Ui.Node(parent, name), 0, .5f, x, 0, w, RowH);
            node.pivot = new Vector2(0, .5f);
            var t = Ui.Text(node, style, align);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// Returns "" when the child is missing or itself inactive (activeSelf, not
        /// activeInHierarchy).
        /// </summary>
        private static string Child(Transform t, string name)
        {
            var c = t ? t.Find(name) : null;
            return c && c.gameObject.activeSelf ? TextOf(c) : "";
        }

        // The source icon is the first active image under the "source" child.
        private static Sprite SourceOf(Transform t)
        {
            var s = t ? t.Find("source") : null;
            if (!s) return null;
            for (int i = 0; i < s.childCount; i++)
            {
                var c = s.GetChild(i);
                if (!c.gameObject.activeSelf) continue;
                var img = c.GetComponent<Image>();
                if (img && img.sprite) return img.sprite;
            }
            return null;
        }

        // Selection is read from the element's "selected" child.
        private static bool Selected(Transform t)
        {
            var c = t ? t.Find("selected") : null;
            return c && c.gameObject.activeSelf;
        }

        /// <summary>
        /// Flattens the native list into draw order: each world, followed by its backups when
        /// expanded.
        /// </summary>
        private void Collect(List<Item> into)
        {
            into.Clear();
            var list = ListRef(_m);
            if (!list) return;

            // Active elements only, ordered top to bottom.
            var main = new List<ManageSavesMenuElement>(list.childCount);
            for (int i = 0; i < list.childCount; i++)
            {
                var e = list.GetChild(i).GetComponent<ManageSavesMenuElement>();
                if (e && e.gameObject.activeSelf) main.Add(e);
            }
            // Higher anchored y is nearer the top, so sorting descending yields top-to-bottom
            // order.
            main.Sort((a, b) => ((RectTransform)b.transform).anchoredPosition.y
                              .CompareTo(((RectTransform)a.transform).anchoredPosition.y));

            // The primary element is the world row; expanded ones list their backups below it.
            foreach (var e in main)
            {
                var world = PrimaryRef(e);
                if (!world) continue;
                into.Add(new Item { T = world.transform, Src = world, Arrow = ArrowRef(e), Open = e.IsExpanded, On = Selected(world.transform) });
                if (!e.IsExpanded) continue;

                var subs = new List<Button>();
                for (int i = 0; i < e.transform.childCount; i++)
                {
                    var c = e.transform.GetChild(i);
                    // Backups are recognised only by their object-name prefix, and only when
                    // active.
                    if (!c.gameObject.activeSelf || !c.name.StartsWith("BackupSaveElement")) continue;
                    var b = c.GetComponent<Button>();
                    if (b) subs.Add(b);
                }
                subs.Sort((a, b) => b.transform.GetComponent<RectTransform>().anchoredPosition.y
                               .CompareTo(a.transform.GetComponent<RectTransform>().anchoredPosition.y));
                foreach (var b in subs) into.Add(new Item { T = b.transform, Src = b, Sub = true, On = Selected(b.transform) });
            }
        }

        /// <summary>
        /// Rebuilds only when the text signature changes, so a renamed or reselected entry redraws
        /// even though the count stays the same.
        /// </summary>
        private void Refresh()
        {
            Collect(_items);

            // The whole listing is the key, not just the count.
            var key = new System.Text.StringBuilder(256);
            foreach (var it in _items)
                key.Append(Child(it.T, "name")).Append('|').Append(Child(it.T, "size"))
                    .Append(Child(it.T, "files")).Append('|').Append(Child(it.T, "backups"))
                    .Append('|').Append(Child(it.T, "date")).Append('|')
                    .Append(it.Sub ? 's' : 'p').Append(it.Open ? 'o' : 'c').Append(it.On ? '1' : '0').Append(';');
            string now = key.ToString();
            if (now == _key) return;
            _key = now;

            while (_rows.Count < _items.Count) _rows.Add(Make(_rows.Count));

            float y = 0f;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool on = i < _items.Count;
                if (row.Root.gameObject.activeSelf != on) row.Root.gameObject.SetActive(on);
                if (!on) continue;

                var it = _items[i];
                float h = it.Sub ? SubH : RowH;
                row.Sub = it.Sub;
                row.On = it.On;
                row.Open = it.Open;
                row.Src = it.Src;
                row.ArrowSrc = it.Arrow;
                row.Root.anchoredPosition = new Vector2(0f, -y);
                row.Root.sizeDelta = new Vector2(_listW, h);

                // The expand arrow shows only on world rows whose native arrow is active.
                bool arrow = !it.Sub && it.Arrow && it.Arrow.gameObject.activeSelf;
                row.Arrow.transform.parent.gameObject.SetActive(arrow);
                // An open world has its chevron turned -90°.
                row.Arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, it.Open ? -90f : 0f);

                // Backup names are indented to 56 px, and world names start at 40.
                row.Name.rectTransform.anchoredPosition = new Vector2(it.Sub ? 56f : RowH, 0);
                row.Name.fontSize = it.Sub ? 14f : 17f;
                row.Name.text = Child(it.T, "name");

                // A two-line size gets a smaller font.
                string sz = Child(it.T, "size");
                row.Size.fontSize = sz.Contains("\n") ? 11.5f : 13f;
                row.Size.text = sz;
                // Worlds show their backup count, and backups show their file count.
                row.Count.text = it.Sub ? Child(it.T, "files") : Child(it.T, "backups");
                row.Date.text = Child(it.T, "date");

                row.Source.sprite = SourceOf(it.T);
                // The icon is hidden when SourceOf finds no sprite.
                row.Source.enabled = row.Source.sprite;

                // The four cells take the row's height.
                foreach (var t in new[] { row.Name, row.Size, row.Count, row.Date })
                    t.rectTransform.sizeDelta = new Vector2(t.rectTransform.sizeDelta.x, h);

                y += h;
            }

            _list.SetContentHeight(y);
            // A dash marks an empty list, but only when the listing is not still loading.
            _empty.text = _items.Count == 0 && !WaitOn() ? "—" : "";
        }

        private bool WaitOn() { var go = WaitRef(_m); return go && go.activeInHierarchy; }

        /// <summary>
        /// Runs every frame, outside the refresh throttle. The row tint follows a priority of
        /// selected (.12) over hover (.06) over backup (.025) over none.
        /// </summary>
        private void Paint(float dt)
        {
            foreach (var r in _rows)
            {
                if (!r.Root.gameObject.activeSelf) continue;
                float tint = r.On ? .12f : r.Hover ? .06f : r.Sub ? .025f : 0;
                r.Tint.color = new Color(.85f, .72f, .43f, tint);
                r.Bar.enabled = r.On;
                r.Name.color = r.On ? Palette.Gold : r.Hover ? Palette.Linen
                             : r.Sub ? Palette.Linen : Palette.Parchment;
            }

            var h = TabsRef(_m);
            int act = h != null ? h.GetActiveTab() : 0;

            float x = 28f;
            for (int i = 0; i < _tabs.Length; i++)
            {
                // Tab captions come from the native tab buttons; Set runs only when a caption
                // changes.
                string label = h != null && i < h.m_tabs.Count ? TextOf(h.m_tabs[i].m_button) : "";
                if (_tabs[i].Label.text != label) _tabs[i].Set(label, 20, Palette.Parchment, RowH);
                _tabs[i].Selected = i == act;
                // Re-anchored top-left every frame before At places it; tabs run left to right
                // with 10 px gaps.
                _tabs[i].Root.pivot = _tabs[i].Root.anchorMax = _tabs[i].Root.anchorMin = new Vector2(0, 1);
                _tabs[i].At(x, -(_dlg.ContentTop - 4f));
                _tabs[i].Tick(dt);
                x += _tabs[i].Width + 10;
            }
        }

        public bool Tick(bool drive)
        {
            bool vis = _m && _m.IsVisible();
            bool raise = false;

            // Hides the native menu and its wait overlay whenever driving is on.
            Hide(_m ? _m.gameObject : null, drive);
            Hide(_m ? WaitRef(_m) : null, drive);

            // Opening clears _lang and _key to force a full relabel and rebuild, and scrolls the
            // list back to the top.
            if (vis && drive && !_want) { _want = true; _lang = null; _key = null; raise = true; _list.ScrollTop(); }
            if (_want && (!vis || !drive)) _want = false;

            _dlg.Show(_want);
            _dlg.Tick();
            if (!_dlg.Shown || !_want) return raise;
            if (_lang != Loc.Stamp) Relocalize();

            float dt = Time.unscaledDeltaTime;
            // The native state is re-read at most every 0.2 s of unscaled time.
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + .2f;
                Refresh();
                Footer();

                var used = UsedRef(_m);
                bool u = used && used.gameObject.activeInHierarchy;
                _used.text = u ? used.text : "";
                _barHost.gameObject.SetActive(u);
                if (u)
                {
                    // Takes the first number before a percent sign and accepts a comma decimal.
                    // For example, "37,5 %" becomes 37.5 and a fill of 0.375. No match gives 0.
                    var mm = System.Text.RegularExpressions.Regex.Match(used.text, @"(\d+(?:[.,]\d+)?)\s*%");
                    float f = mm.Success && float.TryParse(mm.Groups[1].Value.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float p)
                        ? Mathf.Clamp01(p / 100f) : 0f;
                    // Any non-zero fill is at least 4 px wide. With a 200 px bar, 1% would be 2 px
                    // and shows as 4.
                    _barFill.sizeDelta = new Vector2(Mathf.Max(f > 0 ? 4f : 0, _barHost.rect.width * f), 10);
                }

                bool wait = WaitOn();
                string loading = wait ? TextOf(WaitRef(_m).transform) : "";
                // The native wait text is shown, or "…" when it is empty.
                _wait.text = wait ? (string.IsNullOrEmpty(loading) ? "…" : loading) : "";
                // The list fades to 25% while waiting, and all three actions are disabled.
                _listG.alpha = wait ? .25f : 1f;

                _move.Root.gameObject.SetActive(MoveRef(_m) && MoveRef(_m).gameObject.activeInHierarchy);
                _move.SetEnabled(!wait && MoveRef(_m) && MoveRef(_m).interactable);
                _remove.SetEnabled(!wait && RemoveRef(_m) && RemoveRef(_m).interactable);
                _action.SetEnabled(!wait && ActionRef(_m) && ActionRef(_m).interactable);
            }

            Paint(dt);
            _list.Tick(_dlg.Panel);
            return raise;
        }
    }
}
