/*
 * Draws a replacement pause menu on top of Valheim's Menu and forwards each choice to the Menu's
 * own handlers and buttons. Tick runs every frame and decides from the vanilla state whether the
 * layer is ours to show, is behind a vanilla sub-panel, or should fade out. Those cases go to
 * TickMine, TickForeign or the fade-out branch. TickMine builds a visibility bitmask each frame
 * and lays out the column again only when that mask changes. A logout or quit dialog becomes a
 * second "ask" column. Keyboard and gamepad focus share the _keys flag with mouse hover, and the
 * last input used wins.
 */
using System;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.Hud
{
    /// <summary>Pause menu as a column of large display entries, layered over Menu.m_root. Every
    /// action still goes through the real Valheim menu and its buttons; the vanilla dialogs are
    /// scaled to zero while this layer is shown. Buttons other mods add to the menu are mirrored
    /// as extra entries.</summary>
    public sealed class MenuView
    {
        /// <summary>
        /// Layout sizes in canvas units before _root's scale is applied. Shift is how far a hovered
        /// label slides right, and it also sets the gap between the label and the "new" chip.
        /// </summary>
        const float Left = 120f, ColW = 520f, EntryH = 44f, EntryGap = 4f, MarkW = 8f, MarkX = -24f, Shift = 14f;
        /// <summary>
        /// AskX is the ask column's left edge when it sits beside the main column. JoinH is the
        /// fixed height of the join-code block.
        /// </summary>
        const float AskX = 460f, AskW = 440f, JoinH = 76f;
        /// <summary>
        /// The numbers are indices into _entries and bit positions in the layout mask at the same
        /// time. Ext through Ext+ExtMax-1 (5..10) are the mirrored external buttons. SavedBit and
        /// JoinBit sit above the 16 entry bits and mark the save line and the join block.
        /// </summary>
        const int Mods = 3, Own = 4, Ext = 5, ExtMax = 6, Logout = 14, SavedBit = 16, JoinBit = 17;

        /// <summary>
        /// Private Menu fields, read through Harmony field refs. A non-null settings instance means
        /// the vanilla settings panel is open.
        /// </summary>
        static readonly AccessTools.FieldRef<Menu, GameObject> SettingsInstance = AccessTools.FieldRefAccess<Menu, GameObject>("m_settingsInstance");
        static readonly AccessTools.FieldRef<Menu, GameObject> PlayersInstance = AccessTools.FieldRefAccess<Menu, GameObject>("m_currentPlayersInstance");

        /// <summary>
        /// One clickable line in either column. Slide (0..1) and Reveal (0..1, or -1 to force an
        /// update) are animation state that TickEntries advances.
        /// </summary>
        sealed class Entry
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public RectTransform Mark;
            public Image MarkImg;
            public CanvasGroup Group;
            public Button Vanilla;
            public string Key;
            public bool Hover;
            public Action Click;
            public float Slide, Reveal;
            public Color Color;
            public int Order;
            public RectTransform Chip;
            public TextMeshProUGUI ChipText;
        }

        readonly Menu _menu;
        readonly RectTransform _root;
        readonly RectTransform _screen;
        readonly CanvasGroup _screenGroup;
        readonly Image _deep;
        /// <summary>
        /// Current alpha of the _deep overlay, kept here so the colour is only written when it
        /// changes.
        /// </summary>
        float _deepA;
        readonly RectTransform _col;
        readonly CanvasGroup _colGroup;
        readonly TextMeshProUGUI _eyebrow, _title, _saved, _hint;
        readonly RectTransform _rule;
        readonly Entry[] _entries;
        readonly RectTransform _ask;
        readonly CanvasGroup _askGroup;
        readonly TextMeshProUGUI _askTitle, _askBody;
        readonly RectTransform _askRule;
        readonly Entry[] _askEntries;
        readonly PlayersView _players;
        readonly RectTransform _join;
        readonly TextMeshProUGUI _joinHead, _joinCode, _joinHint;

        /// <summary>
        /// _lang and _newVer hold the localisation stamp and what's-new version from the last
        /// Relocalize. _joinSeen is the join code currently shown.
        /// </summary>
        string _lang, _joinSeen;
        Vector2 _size;
        float _scale;
        /// <summary>
        /// -1 means "not laid out yet". Setting any of these back to -1 forces the matching rebuild
        /// on the next tick.
        /// </summary>
        int _mask = -1, _askKind = -1, _eyebrowKey = -1;
        int _focus = -1, _askFocus = -1;
        /// <summary>
        /// _keys is true while keyboard or gamepad drives focus. _hidden records whether the
        /// vanilla dialogs are currently scaled to zero. _sub blocks Back while a vanilla sub-panel
        /// is open.
        /// </summary>
        bool _keys, _hidden, _shown, _sub, _askOverlaps;
        int _newVer = -1;
        /// <summary>
        /// Seconds since the main column and the ask column opened. They drive the staggered
        /// reveal.
        /// </summary>
        float _open, _askOpen;
        RectTransform _canvas;

        /// <summary>
        /// The external buttons found by the last scan and their labels. Slot i feeds entry Ext+i.
        /// </summary>
        readonly Button[] _extBtn = new Button[ExtMax];
        readonly string[] _extText = new string[ExtMax];
        int _extCount;
        float _extNext;
        bool _extDirty;

        /// <summary>
        /// Builds the whole layer once, under the Menu's transform, and leaves it switched off
        /// until Tick shows it.
        /// </summary>
        public MenuView(Menu menu)
        {
            _menu = menu;
            _root = Ui.Node(menu.transform, "LanlaNia_Menu");
            _root.anchorMin = _root.pivot = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.SetAsLastSibling();

            _screen = Ui.Stretch(_root, "pause");
            _screenGroup = _screen.gameObject.AddComponent<CanvasGroup>();
            // Full-screen shade with raycasts on, so clicks on empty space reach the handler
            // below.
            var catcher = Ui.Img(_screen, null, Palette.Shade(0.45f));
            catcher.raycastTarget = true;
            // A click on the background acts like Back, but only when the MenuClickClose config
            // option is on.
            _screen.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => { if (Plugin.MenuClickClose.Value) Back(); };

            // Dark ramp along the left edge behind the column.
            RectTransform wash = Ui.Node(_screen, "wash");
            wash.anchorMin = new Vector2(0, 0); wash.anchorMax = new Vector2(0, 1);
            wash.pivot = new Vector2(0, 0.5f);
            wash.offsetMin = new Vector2(0, 0); wash.offsetMax = new Vector2(1000, 0);
            Ui.Img(wash, Skin.HGradient(128, Palette.Shade(0.85f), Palette.Clear), Color.white);

            // Overlay that starts fully transparent. Tick fades it toward 0.6 while a sub-panel is
            // open.
            _deep = Ui.Img(Ui.Stretch(_screen, "deep"), null, Palette.Shade(0f));

            // Column anchored to the left edge's vertical middle. Its 600 height is replaced by
            // LayoutColumn's measured height.
            _col = Ui.Place(Ui.Node(_screen, "col"), 0f, 0.5f, Left, 0, ColW, 600f);
            _col.pivot = new Vector2(0f, 0.5f);
            _colGroup = _col.gameObject.AddComponent<CanvasGroup>();
            _eyebrow = Ui.Label(_col, "eyebrow", TextStyle.SemiBold(13f, Palette.Brass, 3f), 0, 0, 0, ColW, TextAlignmentOptions.TopLeft);
            _title = Ui.Label(_col, "title", TextStyle.Display(46f, Palette.Gold, 10f), 0, 0, 0, ColW, TextAlignmentOptions.TopLeft);
            _rule = Ui.TL(_col, "rule", 0, 0, 220f, 1f);
            Ui.Img(_rule, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);

            // The array position of each entry must equal its order value and its mask bit,
            // because LayoutColumn and TickMine index by bit. Players at 11 follows right after
            // the last Ext slot (5 + 6). Entries with a vanilla button are shown only while that
            // button is active.
            _entries = new[]
            {
                Make(_col, "continue", null, () => _menu.OnClose(), 0),
                Make(_col, "save", menu.m_saveButton, () => _menu.OnManualSave(), 1),
                Make(_col, "settings", menu.m_settingsButton, () => _menu.OnSettings(), 2),
                Make(_col, "mods", null, ModsView.Show, Mods),
                Make(_col, "own", null, OpenOwnSettings, Own),
                Make(_col, "ext0", null, () => ClickExt(0), Ext),
                Make(_col, "ext1", null, () => ClickExt(1), Ext + 1),
                Make(_col, "ext2", null, () => ClickExt(2), Ext + 2),
                Make(_col, "ext3", null, () => ClickExt(3), Ext + 3),
                Make(_col, "ext4", null, () => ClickExt(4), Ext + 4),
                Make(_col, "ext5", null, () => ClickExt(5), Ext + 5),
                Make(_col, "players", menu.m_playerListButton, () => _menu.OnCurrentPlayers(), 11),
                Make(_col, "invite", menu.m_inviteButton, () => _menu.InviteFriends(), 12),
                Make(_col, "skip", menu.m_skipButton, () => _menu.OnSkip(), 13),
                Make(_col, "logout", menu.m_logoutButton, () => _menu.OnLogout(), Logout),
                Make(_col, "quit", menu.m_quitButton, () => _menu.OnQuit(), 15),
            };
            // Logout and quit use the dimmer Linen colour. TickEntries blends from it toward Gold
            // on hover.
            _entries[Logout].Color = Palette.Linen;
            _entries[15].Color = Palette.Linen;

            _saved = Ui.Label(_col, "saved", TextStyles.Legend, 0, 0, 0, ColW, TextAlignmentOptions.TopLeft);
            _hint = Ui.Label(_col, "hint", TextStyles.Legend, 0, 0, 0, ColW, TextAlignmentOptions.TopLeft);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

            // Join code is clickable and hands the click to the vanilla JoinCode.
            _join = Ui.TL(_col, "join", 0, 0, 420f, JoinH);
            TextStyle head = TextStyle.SemiBold(12f, Palette.Brass, 3f);
            _joinHead = Ui.Label(_join, "head", head, 0, 0, head.Baseline(1.3f), 420f, TextAlignmentOptions.TopLeft);
            _joinHead.fontStyle = FontStyles.UpperCase;
            TextStyle code = TextStyle.Display(30f, Palette.Gold, 12f);
            // The lines are stacked by hand. The code line starts below the head line height (12 ×
            // 1.3 = 15.6) plus 2.
            _joinCode = Ui.Label(_join, "code", code, 0, 0, head.Size * 1.3f + 2f + code.Baseline(1.1f), 420f, TextAlignmentOptions.TopLeft);
            // The hint starts after the head line and gap (17.6) plus the code line and gap (30 ×
            // 1.1 + 2 = 35), so 52.6 before its baseline.
            _joinHint = Ui.Label(_join, "hint", TextStyles.Legend, 0, 0, head.Size * 1.3f + 2f + code.Size * 1.1f + 2f + TextStyles.Legend.Baseline(1.3f), 420f, TextAlignmentOptions.TopLeft);
            _joinHint.color = Palette.Rgba(169, 156, 134, 0.6f);
            // Transparent image so the whole block, not only the glyphs, takes hover and click.
            Ui.Img(_join, null, Palette.Clear).raycastTarget = true;
            UIInputHandler jih = _join.gameObject.AddComponent<UIInputHandler>();
            jih.m_onPointerEnter = _ => _joinCode.color = Palette.Parchment;
            jih.m_onPointerExit = _ => _joinCode.color = Palette.Gold;
            // Clicks are ignored while the layer is fading out, and when no JoinCode instance
            // exists.
            jih.m_onLeftClick = _ => { if (_shown && JoinCode.m_instance) JoinCode.m_instance.OnClick(); };
            _join.gameObject.SetActive(false);

            _players = new PlayersView(_screen, Left);

            // Confirmation column for logout and quit. LayoutAsk moves it to AskX or over the main
            // column depending on screen width.
            _ask = Ui.Place(Ui.Node(_screen, "ask"), 0f, 0.5f, AskX, 0, AskW, 300f);
            _ask.pivot = new Vector2(0f, 0.5f);
            _askGroup = _ask.gameObject.AddComponent<CanvasGroup>();
            _askTitle = Ui.Label(_ask, "title", TextStyle.Display(34f, Palette.Gold, 8f), 0, 0, 0, AskW, TextAlignmentOptions.TopLeft);
            _askRule = Ui.TL(_ask, "rule", 0, 0, 180f, 1f);
            Ui.Img(_askRule, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
            _askBody = Ui.Label(_ask, "body", TextStyle.Body(15f, Palette.Linen), 0, 0, 0, 400f, TextAlignmentOptions.TopLeft);
            _askBody.textWrappingMode = TextWrappingModes.Normal;
            // "yes" confirms whichever dialog is open (_askKind 0 is logout, 1 is quit). "no" goes
            // through Back, which sends the matching vanilla "no".
            _askEntries = new[]
            {
                Make(_ask, "yes", null, () => { if (_askKind == 0) _menu.OnLogoutYes(); else if (_askKind == 1) _menu.OnQuitYes(); }, 0),
                Make(_ask, "no", null, Back, 1),
            };
            _askEntries[1].Color = Palette.Linen;
            _ask.gameObject.SetActive(false);

            _screen.gameObject.SetActive(false);
        }

        /// <summary>
        /// True for the Menu's own buttons, so the external scan skips them. Continue and Feedback
        /// are matched by GameObject name.
        /// </summary>
        bool Vanilla(Button b)
        {
            Menu m = _menu;
            return b == m.m_saveButton || b == m.m_settingsButton || b == m.m_playerListButton
                || b == m.m_inviteButton || b == m.m_skipButton || b == m.m_logoutButton
                || b == m.m_quitButton || b.name == "Continue" || b.name == "Feedback";
        }

        /// <summary>
        /// Adds qualifying buttons from parent's direct children into slot n and up. n is shared
        /// across calls so the total across all parents stops at ExtMax.
        /// </summary>
        void ScanChildren(Transform parent, ref int n)
        {
            if (!parent) return;
            for (int i = 0; i < parent.childCount && n < ExtMax; i++)
            {
                Transform c = parent.GetChild(i);
                // Skips inactive objects and anything inside this layer, which is itself parented
                // under the Menu.
                if (!c.gameObject.activeInHierarchy || c.IsChildOf(_root)) continue;
                var b = c.GetComponent<Button>();
                if (!b) continue;
                // Disabled buttons are not mirrored, so a button that turns non-interactable drops
                // out at the next scan.
                if (!b.interactable || Vanilla(b)) continue;
                string label = ExtLabel(b);
                // Any change of button or label in a slot marks the list dirty, so ScanExternal
                // rebuilds the mapping.
                if (_extBtn[n] != b || _extText[n] != label) _extDirty = true;
                _extBtn[n] = b;
                _extText[n] = label;
                n++;
            }
        }

        /// <summary>
        /// Label from the first TextMeshPro text, then the first legacy UI Text (inactive children
        /// included), and otherwise the button's GameObject name.
        /// </summary>
        static string ExtLabel(Button b)
        {
            TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
            if (t && !string.IsNullOrEmpty(t.text)) return t.text;
            Text l = b.GetComponentInChildren<Text>(true);
            return l && !string.IsNullOrEmpty(l.text) ? l.text : b.name;
        }

        /// <summary>Collects buttons other mods put on Menu.m_root, on the menu dialog or inside
        /// its MenuEntries, at most once a second.</summary>
        void ScanExternal()
        {
            // Uses unscaled time, so the scan still runs while the game is paused and
            // Time.deltaTime is zero.
            if (Time.unscaledTime < _extNext) return;
            _extNext = Time.unscaledTime + 1f;

            Transform dialog = _menu.m_menuDialog;
            int n = 0;
            ScanChildren(_menu.m_root ? _menu.m_root.transform : null, ref n);
            ScanChildren(dialog, ref n);
            ScanChildren(dialog ? dialog.Find("MenuEntries") : null, ref n);
            // A shorter or longer list also counts as dirty, even if the remaining slots are
            // unchanged.
            if (n != _extCount) _extDirty = true;
            if (!_extDirty) return;

            // Un-zero whatever we are about to drop before the list changes under it.
            ApplyExtScale(false);
            // Clears slots past the new count so ClickExt and ApplyExtScale cannot reach buttons
            // that were dropped.
            for (int i = n; i < ExtMax; i++)
            {
                _extBtn[i] = null;
                _extText[i] = null;
            }
            _extCount = n;
            _extDirty = false;
            // Forces LayoutColumn on the next mask check so entries for added or removed slots are
            // shown or hidden.
            _mask = -1;
            ApplyExtScale(_hidden);
        }

        // Buttons inside the menu dialog go away with the dialog's own scale; only the rest are
        // scaled here.
        void ApplyExtScale(bool hide)
        {
            Transform dialog = _menu.m_menuDialog;
            // Only the first _extCount slots are touched. That is why ScanExternal restores scale
            // before it shrinks the count.
            for (int i = 0; i < _extCount; i++)
            {
                Button b = _extBtn[i];
                if (!b) continue;
                if (dialog && b.transform.IsChildOf(dialog)) continue;
                b.transform.localScale = hide ? Vector3.zero : Vector3.one;
            }
        }

        /// <summary>
        /// Stale indices and destroyed buttons do nothing. Otherwise the mirrored button's onClick
        /// listeners run.
        /// </summary>
        void ClickExt(int i)
        {
            if (i < _extCount && _extBtn[i]) _extBtn[i].onClick.Invoke();
        }

        /// <summary>Closes the pause menu and opens the settings on their own, keeping the game
        /// paused if it was.</summary>
        void OpenOwnSettings()
        {
            // Reads the pause state before OnClose, since closing the menu may resume the game.
            bool paused = Game.IsPaused();
            _menu.OnClose();
            var s = InventoryGuiPatches.Settings;
            s?.OpenAlone();
            if (paused) s?.HoldPause();
        }

        /// <summary>
        /// Builds one entry row: a label, a diamond marker, an optional chip, and a transparent hit
        /// area that covers the row.
        /// </summary>
        Entry Make(Transform parent, string key, Button vanilla, Action click, int order)
        {
            var e = new Entry { Key = key, Vanilla = vanilla, Color = Palette.Parchment, Order = order, Click = click };
            e.Root = Ui.TL(parent, key, 0, 0, 420f, EntryH);
            e.Group = e.Root.gameObject.AddComponent<CanvasGroup>();
            TextStyle ts = TextStyle.Display(24f, Palette.Parchment, 6f);
            // Centres one text line in the row, e.g. (44 − 24 × 1.2) / 2 = 7.6 above and below the
            // 28.8 line.
            float lead = (EntryH - ts.Size * 1.2f) * 0.5f;
            float top = lead + ts.Baseline(1.2f);
            e.Label = Ui.Label(e.Root, "t", ts, 0, 0, top, 400f, TextAlignmentOptions.TopLeft);
            e.Label.richText = true;
            // The marker sits left of the label (MarkX) at about a third of the font size above
            // the baseline.
            e.Mark = Ui.Place(Ui.Node(e.Root, "mark"), 0f, 1f, MarkX, -(top - ts.Size * 0.34f), MarkW, MarkW);
            // Rotated 45 degrees, the square is drawn as a diamond. It starts clear, and
            // TickEntries sets its alpha.
            e.Mark.localRotation = Quaternion.Euler(0, 0, 45f);
            e.MarkImg = Ui.Img(e.Mark, null, Palette.Clear);
            if (key == "own")
            {
                // Badge shown while there are unseen what's-new entries.
                TextStyle f12 = TextStyle.Bold(12f, Palette.Hex(0x241B12, 1f));
                e.Chip = Ui.TL(e.Root, "new", 0, 12f, 60f, 20f);
                Ui.Skinned(e.Chip, Skin.Sliced(20, Styles.BadgeAmber, pad: -1), Styles.BadgeAmber.Pad, sliced: true);
                e.ChipText = Ui.Label(e.Chip, "t", f12, 0.5f, 0f, (20f - f12.Size * 1.3f) * 0.5f + f12.Baseline(1.3f), 80f, TextAlignmentOptions.Top);
                e.ChipText.fontStyle = FontStyles.UpperCase;
                e.Chip.gameObject.SetActive(false);
            }
            // Transparent full-row image so the pointer handlers fire anywhere in the row, not
            // only over text.
            Ui.Img(e.Root, null, Palette.Clear).raycastTarget = true;

            UIInputHandler h = e.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => { e.Hover = true; _keys = false; };
            h.m_onPointerExit = _ => e.Hover = false;
            // Mouse clicks are dropped while _shown is false, so a fading layer cannot fire
            // actions.
            h.m_onLeftClick = _ =>
            {
                if (!_shown) return;
                Click.Play();
                click();
            };
            return e;
        }

        /// <summary>
        /// Cancels the open confirmation through the vanilla "no" handler, or closes the menu. It
        /// does nothing while a sub-panel has the layer behind it.
        /// </summary>
        void Back()
        {
            if (_sub) return;
            if (_askKind == 0) _menu.OnLogoutNo();
            else if (_askKind == 1) _menu.OnQuitNo();
            else _menu.OnClose();
        }

        /// <summary>
        /// Shrinks the vanilla dialogs and external buttons to zero scale instead of deactivating
        /// them, so their active state stays as Menu set it and TickMine can still read it.
        /// </summary>
        void Veil(bool on)
        {
            if (_hidden == on) return;
            _hidden = on;
            ApplyExtScale(on);
            Vector3 s = on ? Vector3.zero : Vector3.one;
            if (_menu.m_menuDialog) _menu.m_menuDialog.localScale = s;
            if (_menu.m_logoutDialog) _menu.m_logoutDialog.localScale = s;
            if (_menu.m_quitDialog) _menu.m_quitDialog.localScale = s;
        }

        /// <summary>
        /// Maps an entry key to its localised text. Any key not listed, including "no", falls to
        /// Loc.No.
        /// </summary>
        static string Label(string key)
        {
            switch (key)
            {
                case "continue": return Loc.MenuContinue;
                case "skip": return Loc.MenuSkip;
                case "save": return Loc.MenuSave;
                case "settings": return Loc.MenuSettings;
                case "mods": return Loc.ModsMenu;
                case "own": return Loc.MenuOwnSettings;
                case "players": return Loc.MenuPlayers;
                case "invite": return Loc.MenuInvite;
                case "logout": return Loc.MenuLogout;
                case "quit": return Loc.MenuQuit;
                case "yes": return Loc.Yes;
                default: return Loc.No;
            }
        }

        /// <summary>
        /// Rewrites every fixed text and resets the cached layout keys. Tick calls it when the
        /// language stamp or the what's-new version changes.
        /// </summary>
        void Relocalize()
        {
            _lang = Loc.Stamp;
            _newVer = WhatsNew.Version;
            _title.text = Loc.MenuTitle;
            for (int i = 0; i < _entries.Length; i++)
            {
                Entry e = _entries[i];
                // External entries are skipped because TickMine copies their text from the scanned
                // buttons.
                if (i < Ext || i >= Ext + ExtMax) e.Label.text = Label(e.Key);
                if (e.Chip == null) continue;
                bool on = WhatsNew.AnyUnseen;
                e.Chip.gameObject.SetActive(on);
                if (!on) continue;
                e.ChipText.text = Loc.NewBadge;
                // Chip width is the measured text plus 8 padding on each side. It is placed Shift
                // past the end of the label.
                float w = Ui.Measure(e.ChipText, e.ChipText.text).x + 16f;
                e.Chip.sizeDelta = new Vector2(w, 20f);
                e.Chip.anchoredPosition = new Vector2(Ui.Measure(e.Label, e.Label.text).x + Shift, e.Chip.anchoredPosition.y);
            }
            for (int i = 0; i < _askEntries.Length; i++) _askEntries[i].Label.text = Label(_askEntries[i].Key);
            _hint.text = "Esc · " + Loc.MenuContinue;
            _joinHead.text = Loc.JoinCode;
            _joinHint.text = Loc.JoinCopy;
            // New text changes the measured sizes, so the column, the eyebrow and the ask are all
            // rebuilt on the next tick.
            _mask = -1;
            _eyebrowKey = -1;
            _askKind = -1;
        }

        /// <summary>
        /// Stacks the column from the top, advancing y by each part's line height. Entries whose
        /// bit is off are deactivated and take no space. The final y becomes the column height.
        /// </summary>
        void LayoutColumn(int mask)
        {
            float y = 0;
            TextStyle eb = TextStyle.SemiBold(13f, Palette.Brass, 3f);
            // Subtracts the ascent so the label's baseline lands at y plus Baseline, e.g. the
            // eyebrow advances 13 × 1.3 + 6 = 22.9.
            _eyebrow.rectTransform.anchoredPosition = new Vector2(0, -(y + eb.Baseline(1.3f) - eb.Asc * eb.Size));
            y += eb.Size * 1.3f + 6f;

            TextStyle tt = TextStyle.Display(46f, Palette.Gold, 10f);
            _title.rectTransform.anchoredPosition = new Vector2(0, -(y + tt.Baseline(1.1f) - tt.Asc * tt.Size));
            y += tt.Size * 1.1f + 10f;
            // 27 covers the rule and the gap before the first entry. Each entry below then takes
            // EntryH + EntryGap = 48.
            _rule.anchoredPosition = new Vector2(0, -y); y += 27f;

            for (int i = 0; i < _entries.Length; i++)
            {
                Entry e = _entries[i];
                bool on = (mask & (1 << i)) != 0;
                if (e.Root.gameObject.activeSelf != on) e.Root.gameObject.SetActive(on);
                if (!on) continue;
                // Puts an extra 18 gap above logout, but only when some entry before it is
                // visible, separating logout and quit from the rest.
                if (i == Logout && (mask & ((1 << Logout) - 1)) != 0) y += 18f;
                e.Root.anchoredPosition = new Vector2(0, -y); y += EntryH + EntryGap;
            }
            y += 22f;

            // The join block goes after the entries and before the save line. It adds its height
            // plus 18 only when shown.
            bool joinOn = (mask & (1 << JoinBit)) != 0;
            if (_join.gameObject.activeSelf != joinOn) _join.gameObject.SetActive(joinOn);
            if (joinOn) { _join.anchoredPosition = new Vector2(0, -y); y += JoinH + 18f; }

            TextStyle lg = TextStyles.Legend;
            bool savedOn = (mask & (1 << SavedBit)) != 0;
            if (_saved.gameObject.activeSelf != savedOn) _saved.gameObject.SetActive(savedOn);
            if (savedOn)
            {
                _saved.rectTransform.anchoredPosition = new Vector2(0, -(y + lg.Baseline(1.3f) - lg.Asc * lg.Size));
                y += lg.Size * 1.3f + 2f;
            }
            _hint.rectTransform.anchoredPosition = new Vector2(0, -(y + lg.Baseline(1.3f) - lg.Asc * lg.Size));
            y += lg.Size * 1.3f;

            // The sizeDelta height is the full stack, so the centre pivot keeps the whole block
            // vertically centred.
            _col.sizeDelta = new Vector2(ColW, y);
        }

        /// <summary>
        /// Fills the ask text for kind 0 (logout) or 1 (quit) and stacks title, rule, body and the
        /// two entries. It also records _askKind so TickMine does not rebuild while the same dialog
        /// stays open.
        /// </summary>
        void LayoutAsk(int kind)
        {
            _askKind = kind;
            _askTitle.text = kind == 0 ? Loc.LogoutTitle : Loc.QuitTitle;
            _askBody.text = kind == 0 ? Loc.LogoutBody : Loc.QuitBody;

            float y = 0;
            TextStyle t = TextStyle.Display(34f, Palette.Gold, 8f);
            _askTitle.rectTransform.anchoredPosition = new Vector2(0, -(y + t.Baseline(1.1f) - t.Asc * t.Size));
            y += t.Size * 1.1f + 8f;
            _askRule.anchoredPosition = new Vector2(0, -y); y += 17f;

            TextStyle b = TextStyle.Body(15f, Palette.Linen);
            // Measures the wrapped body at the fixed 400 width. The height used is at least one
            // line, 15 × 1.45 = 21.75.
            float bh = Ui.Measure(_askBody, _askBody.text, 400f, 0).y;
            _askBody.rectTransform.anchoredPosition = new Vector2(0, -(y + b.Baseline(1.45f) - b.Asc * b.Size));
            _askBody.rectTransform.sizeDelta = new Vector2(400f, bh + 4f);
            y += Mathf.Max(bh, b.Size * 1.45f) + 22f;

            for (int i = 0; i < _askEntries.Length; i++)
            {
                _askEntries[i].Root.anchoredPosition = new Vector2(0, -y);
                y += EntryH + EntryGap;
            }
            _ask.sizeDelta = new Vector2(AskW, y);

            // Too narrow for both side by side: the ask takes the column's place.
            float width = _root.sizeDelta.x;
            // Uses the layer's unscaled width, e.g. a 1800-wide canvas at scale 2 gives 900, below
            // 940, so the ask moves to Left and the column is cleared.
            _askOverlaps = 940f > width;
            _ask.anchoredPosition = new Vector2(_askOverlaps ? Left : AskX, 0);
        }

        void TickEyebrow()
        {
            // Rebuilt only when the day or the world name changes.
            EnvMan env = EnvMan.instance;
            // Without EnvMan the day is 0, which leaves the day part out of the text.
            int day = env ? env.GetDay() : 0;
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : null;
            // Cheap change key, e.g. day 12 with no world gives 372. The text is rebuilt only when
            // the key differs.
            int key = day * 31 + (world != null ? world.GetHashCode() : 0);
            if (key == _eyebrowKey) return;
            _eyebrowKey = key;
            string s = string.IsNullOrEmpty(world) ? "" : world;
            if (day > 0) s += (s.Length > 0 ? "  ·  " : "") + Loc.Day + " " + day;
            _eyebrow.text = s;
        }

        /// <summary>
        /// Moves to the next active entry in direction dir and wraps at both ends. It returns -1
        /// when none is active. A start of -1 begins at the first entry going down, or at the last
        /// going up.
        /// </summary>
        static int Step(Entry[] entries, int from, int dir)
        {
            int n = entries.Length;
            // Seeds i just outside the range, so the first step lands on 0 (dir 1) or n − 1 (dir
            // −1).
            int i = from < 0 ? (dir > 0 ? -1 : n) : from;
            for (int _ = 0; _ < n; _++)
            {
                i = (i + dir + n) % n;
                if (entries[i].Root.gameObject.activeSelf) return i;
            }
            return -1;
        }

        /// <summary>
        /// First entry under the pointer, or -1. Navigate uses it so the first arrow press starts
        /// from what the mouse was on.
        /// </summary>
        static int Hovered(Entry[] entries)
        {
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].Hover && entries[i].Root.gameObject.activeSelf) return i;
            return -1;
        }

        // A key, the d-pad or the left stick, on the press only.
        static bool Pressed(KeyCode key, string joy, string stick)
            => ZInput.GetKeyDown(key) || ZInput.GetButtonDown(joy) || ZInput.GetButtonDown(stick);

        /// <summary>
        /// Handles up and down focus moves and accept for one column. focus is kept by the caller,
        /// because the main and ask columns keep separate focus.
        /// </summary>
        void Navigate(Entry[] entries, ref int focus)
        {
            int dir = Pressed(KeyCode.UpArrow, "JoyDPadUp", "JoyLStickUp") ? -1
                    : Pressed(KeyCode.DownArrow, "JoyDPadDown", "JoyLStickDown") ? 1 : 0;
            if (dir != 0)
            {
                // Switching from mouse to keys starts from the hovered entry, or from -1 if there
                // is none, which Step turns into the first or last entry.
                if (!_keys) focus = Hovered(entries);
                _keys = true;
                focus = Step(entries, focus, dir);
                return;
            }
            // Accept works only in key mode with a valid focus. Mouse users confirm by clicking.
            if (!_keys || focus < 0 || focus >= entries.Length) return;
            // Accept: Enter, keypad Enter, Space or the A button.
            if (!entries[focus].Root.gameObject.activeSelf) return;
            if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)
                || ZInput.GetKeyDown(KeyCode.Space) || ZInput.GetButtonDown("JoyButtonA"))
            {
                Click.Play();
                entries[focus].Click();
            }
        }

        /// <summary>
        /// With mine true, puts the event system selection on this layer's screen object whenever
        /// nothing is selected or a Menu object other than it is. With mine false, only clears a
        /// selection this layer set.
        /// </summary>
        void Unselect(bool mine)
        {
            EventSystem es = EventSystem.current;
            if (!es) return;
            GameObject cur = es.currentSelectedGameObject;
            if (mine)
            {
                // && binds tighter than ||, so this reads: nothing selected, or something under
                // the Menu that is not the screen.
                if (!cur || cur.transform.IsChildOf(_menu.transform) && cur != _screen.gameObject)
                    es.SetSelectedGameObject(_screen.gameObject);
            }
            else if (cur == _screen.gameObject)
            {
                es.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Advances the reveal fade and the hover slide for each active entry. clock is the time
        /// since the column opened. When live is false, mouse hover is cleared and keyboard focus
        /// is ignored, which resets every entry.
        /// </summary>
        void TickEntries(Entry[] entries, float clock, float dt, bool live, int focus)
        {
            int shown = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                Entry e = entries[i];
                if (!e.Root.gameObject.activeSelf) continue;
                if (!live) e.Hover = false;
                // In key mode only the focused entry counts as hovered, otherwise the pointer flag
                // is used.
                bool hover = _keys ? i == focus && live : e.Hover;
                float delay = (shown++) * 0.04f;
                // Each visible entry starts 0.04 s after the one before and fades in over 0.22 s,
                // e.g. the third at clock 0.15 is at (0.15 − 0.08) / 0.22 ≈ 0.32.
                float reveal = Mathf.Clamp01((clock - delay) / 0.22f);
                // Ease-out. The 0.32 above becomes 1 − 0.68² ≈ 0.54.
                reveal = 1f - (1f - reveal) * (1f - reveal);
                if (reveal != e.Reveal) { e.Reveal = reveal; e.Group.alpha = reveal; }

                float target = hover ? 1f : 0f;
                // Positions are written only while sliding or still revealing, so idle entries
                // cost nothing per frame.
                if (e.Slide != target || reveal < 1f)
                {
                    e.Slide = Mathf.MoveTowards(e.Slide, target, dt * 9f);
                    // Smoothstep on Slide, which takes about 0.11 s to cross 0..1 at 9 per second.
                    float s = e.Slide * e.Slide * (3f - 2f * e.Slide);
                    float x = (1f - reveal) * -18f + s * Shift;
                    e.Label.rectTransform.anchoredPosition = new Vector2(x, e.Label.rectTransform.anchoredPosition.y);
                    e.Label.color = Color.Lerp(e.Color, Palette.Gold, s);
                    e.Mark.anchoredPosition = new Vector2(MarkX - 10f + s * 10f + x, e.Mark.anchoredPosition.y);
                    e.MarkImg.color = new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, s);
                    e.Mark.localScale = new Vector3(0.6f + 0.4f * s, 0.6f + 0.4f * s, 1f);
                }
            }
        }

        /// <summary>
        /// Size of the root canvas, found once and cached. It falls back to the Menu's own rect
        /// when no Canvas is above it.
        /// </summary>
        Vector2 CanvasSize()
        {
            if (!_canvas)
            {
                Canvas c = _menu.GetComponentInParent<Canvas>();
                _canvas = c ? (RectTransform)c.rootCanvas.transform : (RectTransform)_menu.transform;
            }
            return _canvas.rect.size;
        }

        /// <summary>
        /// Called every frame. ours says the caller wants this layer in place of the vanilla menu.
        /// Visibility is derived from the vanilla Menu each time, never kept as a separate open
        /// flag.
        /// </summary>
        public void Tick(bool ours)
        {
            Menu m = _menu;
            bool vis = m.m_root && m.m_root.gameObject.activeSelf;
            GameObject list = PlayersInstance(m);
            // Any of these panels means the vanilla UI is in front, so the column must not take
            // input.
            bool foreign = SettingsInstance(m) || (list && list.activeSelf) || Feedback.IsVisible() || UnifiedPopup.IsVisible();
            bool mine = ours && vis && !foreign;

            // Settings count as a sub-panel. The players list is checked only when settings are
            // not open.
            bool sub = ours && vis && SettingsInstance(m);
            GameObject play = ours && vis && !sub ? PlayersInstance(m) : null;
            bool playing = play && play.activeSelf;
            // Read by Back, so background clicks cannot close the menu under an open sub-panel.
            _sub = sub || playing;

            // The vanilla dialogs stay hidden under a sub-panel too, and come back only when this
            // layer is not in use.
            Veil(ours && vis);

            bool la = mine && m.m_logoutDialog.gameObject.activeSelf;
            bool qa = mine && m.m_quitDialog.gameObject.activeSelf;
            // Which confirmation is open. Logout wins if both are active.
            int ask = la ? 0 : qa ? 1 : -1;

            float dt = Time.unscaledDeltaTime;

            // Darken behind an open sub-panel and lift again once it closes.
            float deep = Mathf.MoveTowards(_deepA, sub || playing ? 0.6f : 0f, dt * 3f);
            // Moves 3 per second, reaching 0.6 in 0.2 s. The colour is written only on change.
            if (deep != _deepA) _deep.color = Palette.Veil(_deepA = deep);

            if (mine)
            {
                if (_lang != Loc.Stamp || _newVer != WhatsNew.Version) Relocalize();

                Vector2 sz = CanvasSize();
                float scale = HudRoot.Scale * Prefs.Menu.Scale;
                // Resizes only when the canvas or the combined scale changes. The ask is reset so
                // its overlap test is recomputed.
                if (sz != _size || scale != _scale)
                {
                    _size = sz; _scale = scale;
                    _root.localScale = new Vector3(scale, scale, 1f);
                    // Divided by the scale so the layer still covers the whole canvas.
                    _root.sizeDelta = sz / scale;
                    _askKind = -1;
                }
            }

            // When shown starts, the screen alpha, reveals, hover and focus all reset so the
            // column animates in again. When it ends, only our own selection is cleared.
            if (mine != _shown)
            {
                _shown = mine;
                if (mine)
                {
                    _open = 0;
                    // Fade in from zero only when the layer was off.
                    if (!_screen.gameObject.activeSelf) _screenGroup.alpha = 0f;
                    // -1 lies outside the clamped range, so TickEntries writes the alpha on the
                    // first frame.
                    for (int i = 0; i < _entries.Length; i++) { _entries[i].Reveal = -1f; _entries[i].Hover = false; }
                    _focus = -1;
                    _keys = false;
                }
                else Unselect(false);
            }

            // Exactly one branch runs. Once the screen is inactive and nothing is ours, the layer
            // costs nothing.
            if (mine) TickMine(ask, dt);
            else if (sub || playing) TickForeign(play, dt);
            else if (_screen.gameObject.activeSelf)
            {
                // Fade out, then switch the layer off.
                _players.Hide(dt);
                // Full opacity fades to zero in 0.125 s, and then the screen and the ask are
                // switched off.
                float a = Mathf.MoveTowards(_screenGroup.alpha, 0f, dt * 8f);
                _screenGroup.alpha = a;
                if (a <= 0f)
                {
                    _screen.gameObject.SetActive(false);
                    _ask.gameObject.SetActive(false);
                    _askKind = -1;
                }
            }
        }

        /// <summary>A vanilla sub-panel is open: the layer stays up behind it, the column fades
        /// out and stops taking input, and the players list is shown while that panel is.</summary>
        void TickForeign(GameObject play, float dt)
        {
            // The players view gets the layer's unscaled height so it can fit the canvas.
            if (play) _players.Tick(play, _root.sizeDelta.y, dt); else _players.Hide(dt);
            if (!_screen.gameObject.activeSelf) { _screen.gameObject.SetActive(true); _screenGroup.alpha = 0f; }
            float fa = Mathf.MoveTowards(_screenGroup.alpha, 1f, dt / 0.18f);
            if (_screenGroup.alpha != fa) _screenGroup.alpha = fa;
            float ca = Mathf.MoveTowards(_colGroup.alpha, 0f, dt * 4f);
            if (_colGroup.alpha != ca) _colGroup.alpha = ca;
            // Set every frame here, and switched back on by TickMine when the column alpha moves.
            _colGroup.blocksRaycasts = false;
            _colGroup.interactable = false;
            if (_ask.gameObject.activeSelf) _ask.gameObject.SetActive(false);
            _askKind = -1;
        }

        void TickMine(int ask, float dt)
        {
            // Keeps the Mods entry highlighted while its panel is open. Hover is sticky until the
            // pointer leaves or the column is reset.
            _entries[Mods].Hover |= ModsView.Open;
            _players.Hide(dt);
            if (!_screen.gameObject.activeSelf) _screen.gameObject.SetActive(true);
            TickEyebrow();
            // Continue, Mods and Own are in the mask every frame. Other bits are added only when
            // their source is present.
            int mask = 1 | (1 << Mods) | (1 << Own);
            ScanExternal();
            for (int i = 0; i < _extCount; i++)
            {
                mask |= 1 << (Ext + i);
                if (_entries[Ext + i].Label.text != _extText[i]) _entries[Ext + i].Label.text = _extText[i];
            }
            // Starts at 1, since Continue has no vanilla button and is already in the mask.
            for (int i = 1; i < _entries.Length; i++) if (_entries[i].Vanilla && _entries[i].Vanilla.gameObject.activeSelf) mask |= 1 << i;
            string saved = _menu.lastSaveText && _menu.lastSaveText.gameObject.activeSelf ? _menu.lastSaveText.text : null;
            if (!string.IsNullOrEmpty(saved))
            {
                mask |= 1 << SavedBit;
                if (_saved.text != saved) _saved.text = saved;
            }
            JoinCode jc = JoinCode.m_instance;
            string code = jc && jc.m_root && jc.m_root.activeSelf ? ZPlayFabMatchmaking.JoinCode : null;
            if (!string.IsNullOrEmpty(code))
            {
                mask |= 1 << JoinBit;
                if (code != _joinSeen) { _joinSeen = code; _joinCode.text = code; }
            }
            // The column is laid out again only when the set of visible parts changes, not every
            // frame.
            if (mask != _mask) { _mask = mask; LayoutColumn(mask); }

            _open += dt;
            float appear = Mathf.MoveTowards(_screenGroup.alpha, 1f, dt / 0.18f);
            if (_screenGroup.alpha != appear) _screenGroup.alpha = appear;

            bool asking = ask >= 0;
            // A new or changed confirmation rebuilds the ask and replays its reveal.
            if (asking && ask != _askKind)
            {
                LayoutAsk(ask);
                _askOpen = 0;
                for (int i = 0; i < _askEntries.Length; i++) { _askEntries[i].Reveal = -1f; _askEntries[i].Hover = false; }
                // In key mode focus starts on "no" (index 1), so an accidental accept does not
                // confirm.
                _askFocus = _keys ? 1 : -1;
            }
            if (!asking) _askKind = -1;
            if (_ask.gameObject.activeSelf != asking) _ask.gameObject.SetActive(asking);

            // Dim the column behind the ask, or clear it where the ask takes its place.
            float colA = asking ? (_askOverlaps ? 0f : 0.3f) : 1f;
            // 0.3 dims the column behind the ask. 0 clears it when the ask is drawn over it.
            float ca = Mathf.MoveTowards(_colGroup.alpha, colA, dt * 6f);
            if (_colGroup.alpha != ca)
            {
                _colGroup.alpha = ca;
                _colGroup.blocksRaycasts = !asking;
                _colGroup.interactable = !asking;
            }

            // Runs every frame so a vanilla button cannot take the selection back while this layer
            // is shown.
            Unselect(true);
            if (!ModsView.Open)
            {
                if (asking) Navigate(_askEntries, ref _askFocus);
                else Navigate(_entries, ref _focus);
            }

            // When asking, the main column is not live, so its hover slides back while the ask has
            // focus.
            TickEntries(_entries, _open, dt, !asking, _focus);
            if (asking)
            {
                _askOpen += dt;
                // The ask fades in over 0.18 s, counted from LayoutAsk resetting _askOpen.
                float ao = Mathf.Clamp01(_askOpen / 0.18f);
                if (_askGroup.alpha != ao) _askGroup.alpha = ao;
                TickEntries(_askEntries, _askOpen, dt, true, _askFocus);
            }
        }
    }
}
