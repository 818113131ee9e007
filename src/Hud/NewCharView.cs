/*
 * Draws a replacement new-character page inside the vanilla new-character panel and keeps it in
 * step with the vanilla controls in both directions. The constructor builds the whole page hidden,
 * and Tick, called once per frame, decides whether to show it. On the frame it becomes visible,
 * Tick finds the vanilla child CanvasGroups, locates the PlayerCustomizaton, copies labels and
 * seeds the name box. While it is shown, Tick hides the vanilla children, lays out and ticks the
 * looks grid and Valkyr card, and calls Sync to pull vanilla state back. The _sync flag marks
 * writes made by this class, so the change callbacks do not echo them back to the vanilla
 * controls.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Theme;
using LanlaNia.Components;
using LanlaNia.Core;

namespace LanlaNia.Hud
{
    /// <summary>
    /// "New Character" page drawn over the vanilla panel. Gender is driven
    /// through PlayerCustomizaton's toggles, or its SetPlayerModel when a toggle
    /// is missing. The avatar is the menu's own preview player.
    /// </summary>
    public sealed class NewCharView
    {
        // The page carries its own frame: a card with the body and hair
        // controls above the looks grid, and a footer with the name and buttons.
        private const float CardW = 452f, Pad = 22f, Inner = CardW - 44f;
        /// <summary>
        /// CardTop is the card's offset from the top and CardBottom the footer's offset from the
        /// bottom; Tick subtracts both when sizing the looks grid. Inner is 452 - 44 = 408, the
        /// card width less Pad on each side.
        /// </summary>
        private const float CardTop = 112f, CardBottom = 36f;

        /// <summary>
        /// NameW is 600 - 200 = 400, so an x offset of 100 in the constructor centres the name box
        /// in the footer.
        /// </summary>
        private const float FootW = 600f, FootH = 182f, NameW = FootW - 200f;

        private readonly FejdStartup _f;
        private readonly RectTransform _root, _card, _foot, _orn;
        private readonly CanvasGroup _group;

        private readonly TextMeshProUGUI _title;
        private readonly TextMeshProUGUI _nameLabel;
        private readonly TextMeshProUGUI _error;
        private readonly TextMeshProUGUI _hBody, _hHair, _lSkin, _lTone, _lLevel;
        private readonly MenuRow _male;
        private readonly MenuRow _female;
        private readonly RectTransform _genderRow;
        private readonly SliderBar _skin, _tone, _level;
        private readonly SearchBox _name;
        private readonly GoldButton _done, _cancel;
        private readonly LookGrid   _look;
        private readonly ValkyrCard _valkyr;
        private readonly float _gridTop;
        /// <summary>
        /// These start at -1, which no computed height can equal, so the first shown Tick always
        /// sizes the card and places the grid.
        /// </summary>
        private float _cardH = -1f, _rootH = -1f;

        /// <summary>
        /// Stays null until the first time the page is shown, when Tick searches the panel for it.
        /// </summary>
        private PlayerCustomizaton _pc;
        /// <summary>
        /// _shown detects the hidden-to-shown edge, _sync is set while this class writes into its
        /// own controls, and _mimic makes the name-field mimic run once.
        /// </summary>
        private bool _shown, _sync, _mimic;

        /// <summary>The looks grid.</summary>
        public LookGrid Look => _look;

        /// <summary>The Valkyr block.</summary>
        public ValkyrCard Valkyr => _valkyr;

        /// <summary>
        /// Everything is built up front and left hidden, so Tick only toggles visibility and
        /// refreshes values.
        /// </summary>
        public NewCharView(FejdStartup f)
        {
            _f = f;
            var panel = f.m_newCharacterPanel.transform;
            _root = Ui.Stretch(panel, "LanlaNia_NewChar", 0f);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The page starts transparent and lets clicks through, so the vanilla panel stays
            // usable until Tick decides to show it.
            _group.alpha = 0f; _group.blocksRaycasts = false; _group.interactable = false;

            _title = Ui.Text(Ui.TC(_root, "title", 0f, 34f, 900f, 48f),
                TextStyle.Display(34f, Palette.Gold, 5f), TextAlignmentOptions.Center);
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            MainMenuView.Ornament(_root, out _orn);
            _orn.anchorMin = _orn.anchorMax = _orn.pivot = new Vector2(0.5f, 1f);
            _orn.anchoredPosition = new Vector2(0f, -88f);

            _card = Ui.TL(_root, "card", 48f, CardTop, CardW, FootW);
            Ui.Panel(_card, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
            var h = TextStyle.SemiBold(13f, Palette.Ash, 3f);
            var l = TextStyle.Medium(15f, Palette.Linen);
            // y is a running offset from the card's top; each control is placed at y, then y
            // advances by its height plus a gap. Traced: 22, 46, 96, 120, 162, 188, 212, 246, 270,
            // and finally 310, which becomes _gridTop.
            float y = Pad;
            _hBody = Ui.Text(Ui.TL(_card, "hBody", Pad, y, Inner, 18f), h, TextAlignmentOptions.Center);
            y += 24f;
            _genderRow = Ui.TL(_card, "gender", Pad, y, Inner, 40f);
            _male = new MenuRow(_genderRow, "male", () => Gender(false), true);
            _female = new MenuRow(_genderRow, "female", () => Gender(true), true);
            y += 50f;
            _lSkin = Ui.Text(Ui.TL(_card, "lSkin", Pad, y, Inner, 20f), l, TextAlignmentOptions.Left);
            y += 24f;
            // Each bar works in 0..1, and Push maps it into the vanilla slider's range. Before _pc
            // is found, null is passed and Push does nothing.
            _skin = new SliderBar(_card, "skin", Inner, 0f, 1f, v => Push(_pc ? _pc.m_skinHue : null, v));
            // The position is negated because y counts downward from the card's top.
            _skin.Root.anchoredPosition = new Vector2(Pad, -y); y += 42f;
            _hHair = Ui.Text(Ui.TL(_card, "hHair", Pad, y, Inner, 18f), h, TextAlignmentOptions.Center);
            y += 26f;
            _lTone = Ui.Text(Ui.TL(_card, "lTone", Pad, y, Inner, 20f), l, TextAlignmentOptions.Left);
            y += 24f;
            _tone = new SliderBar(_card, "tone", Inner, 0f, 1f, v => Push(_pc ? _pc.m_hairTone : null, v));
            _tone.Root.anchoredPosition = new Vector2(Pad, -y); y += 34f;
            _lLevel = Ui.Text(Ui.TL(_card, "lLevel", Pad, y, Inner, 20f), l, TextAlignmentOptions.Left);
            y += 24f;
            _level = new SliderBar(_card, "level", Inner, 0f, 1f, v => Push(_pc ? _pc.m_hairLevel : null, v));
            _level.Root.anchoredPosition = new Vector2(Pad, -y); y += 40f;
            _gridTop = y;
            _look = new LookGrid(_card, Pad, Inner);

            _foot = Ui.BC(_root, "foot", 0f, CardBottom, FootW, FootH);
            Ui.Panel(_foot, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
            _nameLabel = Ui.Text(Ui.TL(_foot, "nl", 0f, 16f, FootW, 26f),
                TextStyle.Display(20f, Palette.Gold, 2f), TextAlignmentOptions.Center);
            _name = new SearchBox(_foot, "name", NameW, null);
            _name.Root.anchoredPosition = new Vector2(100f, -48f);
            _name.SetLimit(15);
            // Typing is forwarded to the vanilla field, except while _sync marks a write made by
            // this class. A null value is sent as an empty string.
            _name.Changed += v => { if (!_sync && _f.m_csNewCharacterName) _f.m_csNewCharacterName.text = v ?? ""; };
            // Done is pressed only when Return or keypad Enter went down this frame, so other
            // submit events do not create a character.
            _name.Submitted += v =>
            { if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true)) Press(_f.m_csNewCharacterDone); };
            _error = Ui.Text(Ui.TL(_foot, "err", 28f, 86f, 544f, 20f),
                TextStyle.Medium(14f, Palette.Blood), TextAlignmentOptions.Center);
            _cancel = new GoldButton(_foot, "cancel", 220f, () => Press(_f.m_csNewCharacterCancel), 46, true, TextStyles.BtnDarkText);
            _done = new GoldButton(_foot, "done", 220f, () => Press(_f.m_csNewCharacterDone), 46, false, null);
            // The button centres sit at -124 and +124 and each button is 220 wide, which leaves a
            // 28-unit gap between them.
            Ui.Place(_cancel.Root, .5f, 0f, -124f, Pad, 220f, 46f);
            Ui.Place(_done.Root, .5f, 0f, 124f, Pad, 220f, 46f);

            _valkyr = new ValkyrCard(_root, CardTop);
            // Making the page the last child draws it above every vanilla child of the panel.
            _root.SetSiblingIndex(panel.childCount - 1);
        }

        /// <summary>
        /// Clicks a vanilla button only while it is active and interactable, so
        /// Enter in the name box cannot create a character while the button is inert.
        /// </summary>
        private static void Press(Button b) { if (b && b.gameObject.activeInHierarchy && b.interactable) b.onClick.Invoke(); }

        /// <summary>
        /// v is 0..1. With a slider range of 0..5, v = 0.4 sets 2. The write is skipped while _sync
        /// is set, so values coming back from Sync are not pushed out again.
        /// </summary>
        private void Push(Slider s, float v) { if (s && !_sync) s.value = Mathf.Lerp(s.minValue, s.maxValue, v); }

        /// <summary>
        /// This is the inverse of Push: a value of 2 in 0..5 gives 0.4. An empty or inverted range
        /// gives 0.
        /// </summary>
        public static float Norm(Slider s)
        { return s.maxValue > s.minValue ? Mathf.InverseLerp(s.minValue, s.maxValue, s.value) : 0f; }

        /// <summary>The model the menu actually wears. Held by FejdStartup, not us.</summary>
        private Player Model() => _f.GetPreviewPlayer();

        /// <summary>
        /// Drives the vanilla: through the Toggle when one exists, otherwise
        /// through SetPlayerModel directly.
        /// </summary>
        public void Gender(bool female)
        {
            // Does nothing until Tick has found the PlayerCustomizaton.
            var pc = _pc; if (!pc) return;
            var t = female ? pc.m_femaleToggle : pc.m_maleToggle;
            // Model index 1 means female and 0 means male, matching the GetPlayerModel check in
            // Tick.
            if (t) t.isOn = true;                 // Toggle.set_isOn fires OnValueChanged.
            else pc.SetPlayerModel(female ? 1 : 0);
        }

        /// <summary>
        /// The page is wanted only while the vanilla panel is active, the main-menu preference is
        /// on and no gamepad is in use. ZInput.instance is checked before the gamepad is queried.
        /// </summary>
        private bool Wanted()
        {
            var p = _f.m_newCharacterPanel;
            return p != null && p.activeInHierarchy && Prefs.MainMenu.Active
                && !(ZInput.instance != null && ZInput.IsGamepadActive());
        }

        /// <summary>
        /// This runs each time the page is shown, so the texts are read fresh from Loc and the
        /// vanilla controls on every opening.
        /// </summary>
        private void Labels()
        {
            _title.text = TitleText();
            _hBody.text = Loc.NcBody.ToUpperInvariant();
            _hHair.text = Loc.NcHair.ToUpperInvariant();
            _lSkin.text = Loc.NcSkin; _lTone.text = Loc.NcTone; _lLevel.text = Loc.NcLevel;
            _nameLabel.text = Loc.NcName;

            float fs = 20f;
            _male.Set(ToggleText(_pc ? _pc.m_maleToggle : null, "Male"), fs, Palette.Parchment, 40f, -1f);
            _female.Set(ToggleText(_pc ? _pc.m_femaleToggle : null, "Female"), fs, Palette.Parchment, 40f, -1f);
            LookGrid.Pair(_male, _female);

            _cancel.SetLabel(MainMenuView.LabelOf(_f.m_csNewCharacterCancel));
            _done.SetLabel(MainMenuView.LabelOf(_f.m_csNewCharacterDone));
            var ph = _f.m_csNewCharacterName ? _f.m_csNewCharacterName.placeholder as TMP_Text : null;
            _name.SetPlaceholder(ph ? ph.text : "");
        }

        /// <summary>
        /// Prefers a non-empty text under the toggle, inactive ones included. Otherwise it takes
        /// the first non-empty text on a later sibling, and falls back to the given word when the
        /// toggle is missing or nothing is found.
        /// </summary>
        private static string ToggleText(Toggle t, string fallback)
        {
            if (!t) return fallback;
            var own = t.GetComponentInChildren<TMP_Text>(true);
            if (own && own.text.Length > 0) return own.text;
            var p = t.transform.parent;
            // Testing p in the loop condition ends the loop at once for a toggle with no parent.
            for (int i = t.transform.GetSiblingIndex() + 1; p && i < p.childCount; i++)
            {
                var c = p.GetChild(i).GetComponent<TMP_Text>();
                if (c && c.text.Length > 0) return c.text;
            }
            return fallback;
        }

        /// <summary>
        /// The panel's own heading: the largest plain text on the vanilla panel.
        /// </summary>
        private string TitleText()
        {
            // Skips this page's own texts and any text inside a button, toggle or input field. The
            // strict comparison keeps the first of equally large texts, and the result is empty if
            // none qualifies.
            TMP_Text best = null;
            foreach (var t in _f.m_newCharacterPanel.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.transform.IsChildOf(_root)) continue;
                if (t.GetComponentInParent<Button>()) continue;
                if (t.GetComponentInParent<Toggle>()) continue;
                if (t.GetComponentInParent<TMP_InputField>()) continue;
                if (string.IsNullOrEmpty(t.text)) continue;
                if (best == null || t.fontSize > best.fontSize) best = t;
            }
            return best ? best.text : "";
        }

        /// <summary>
        /// Holds one CanvasGroup per vanilla child of the panel, which Tick uses to hide or restore
        /// them.
        /// </summary>
        private readonly System.Collections.Generic.List<CanvasGroup> _vanilla =
            new System.Collections.Generic.List<CanvasGroup>(8);

        /// <summary>
        /// Rebuilt on every show, so panel children added since the last show are covered. A
        /// CanvasGroup is added to any child that lacks one.
        /// </summary>
        private void Scan()
        {
            _vanilla.Clear();
            var panel = _f.m_newCharacterPanel.transform;
            for (int i = 0; i < panel.childCount; i++)
            {
                var c = panel.GetChild(i);
                if (c == _root) continue;
                _vanilla.Add(c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>());
            }
        }

        /// <summary>
        /// Must be called every frame; it handles show and hide, input, layout and syncing.
        /// </summary>
        public void Tick()
        {
            bool want = Wanted();
            // The setup below runs only on the frame the page goes from hidden to shown.
            if (want && !_shown)
            {
                Scan();
                if (_pc == null) _pc = _f.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
                // Mimic the vanilla name field once only.
                if (!_mimic && _f.m_csNewCharacterName) { _mimic = true; _name.Mimic(_f.m_csNewCharacterName); }
                _look.Show();
                Labels();
                // _sync wraps the seed, so the Changed handler does not write the same text back
                // to the vanilla field.
                _sync = true; _name.SetText(_f.m_csNewCharacterName ? _f.m_csNewCharacterName.text : ""); _sync = false;
                _name.Focus();
            }
            _shown = want;

            float dt = Time.unscaledDeltaTime;
            float a = want ? 1f : 0f;
            // Fades in at 5 per second, so 0 to 1 takes 0.2 s. Hiding snaps the alpha to 0 at
            // once.
            if (_group.alpha != a) _group.alpha = a <= 0f ? 0f : Mathf.MoveTowards(_group.alpha, a, dt * 5f);
            if (_group.blocksRaycasts != want) { _group.blocksRaycasts = want; _group.interactable = want; }

            // The vanilla children are hidden while this page is shown.
            float va = want ? 0f : 1f;
            for (int i = 0; i < _vanilla.Count; i++)
            {
                var cg = _vanilla[i];
                if (!cg) continue;
                // When shown, vanilla children get alpha 0 and stop blocking raycasts. When
                // hidden, they are set back to alpha 1 and blocking.
                if (cg.alpha != va) cg.alpha = va;
                if (cg.blocksRaycasts == want) cg.blocksRaycasts = !want;
            }
            // Returning here while hidden keeps the grid, card and syncing from doing any work.
            if (!want) { _look.Hidden(); _valkyr.Hide(); return; }

            // Esc cancels the page itself.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) && !UnifiedPopup.IsVisible()) { Press(_f.m_csNewCharacterCancel); return; }

            // The grid is re-placed only when the root height changes. Its height is rh - 112 - 36
            // - 310 - 22, so a root height of 1080 gives 600.
            float rh = _root.rect.height;
            if (rh != _rootH)
            {
                _rootH = rh;
                _look.Place(_gridTop, rh - CardTop - CardBottom - _gridTop - Pad);
            }

            var model = Model();
            _valkyr.Tick(_pc, true);
            _look.Tick(_pc, model, _f.m_playerPrefab, _f.m_characterPreviewPoint.position + Vector3.up * NameW, _f.m_mainCamera ? _f.m_mainCamera.GetComponent<Camera>() : null, dt);

            // The card ends Pad below the grid. If the grid reports no bottom yet, the height
            // falls back to 310 + 80 + 96 + 22 = 508.
            float ch = _look.Bottom > 0 ? _look.Bottom + Pad : (_gridTop + 80f + 96f + Pad);
            if (ch != _cardH) { _cardH = ch; _card.sizeDelta = new Vector2(CardW, ch); }

            // Without a preview model, gender selection and syncing wait for a later frame.
            if (model == null) return;
            bool fem = model.GetPlayerModel() == 1;
            Sync();
            _male.Selected = !fem;
            _female.Selected = fem;
            _male.Tick(dt); _female.Tick(dt);
            _name.Tick(true);
        }

        /// <summary>
        /// Pulls vanilla state into this page each frame. The name is copied only while the page's
        /// box is not focused, so typing is not overwritten, and _sync stops that copy from echoing
        /// back.
        /// </summary>
        private void Sync()
        {
            if (_pc)
            {
                if (_pc.m_skinHue) _skin.Set(Norm(_pc.m_skinHue));
                if (_pc.m_hairTone) _tone.Set(Norm(_pc.m_hairTone));
                if (_pc.m_hairLevel) _level.Set(Norm(_pc.m_hairLevel));
            }
            var vn = _f.m_csNewCharacterName;
            if (vn && !_name.Focused && vn.text != _name.Text) { _sync = true; _name.SetText(vn.text); _sync = false; }

            // Done mirrors the vanilla button's interactable state. The error text is copied while
            // the vanilla error object is active and cleared otherwise.
            _done.SetEnabled(_f.m_csNewCharacterDone && _f.m_csNewCharacterDone.interactable);
            var et = _f.m_newCharacterError && _f.m_newCharacterError.activeInHierarchy
                ? _f.m_newCharacterError.GetComponentInChildren<TMP_Text>(true)
                : null;
            string e = et ? et.text : "";
            if (_error.text != e) _error.text = e;
        }

        /// <summary>
        /// Only the looks grid is released here.
        /// </summary>
        public void Dispose() => _look.Dispose();
    }
}
