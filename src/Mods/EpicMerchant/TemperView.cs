/*
 * Draws a replacement for the EpicLoot.TemperPanel component inside the store window and drives
 * that hidden panel, built once and then run by Tick each frame. Tick creates the single view
 * lazily, decides whether it should show, and returns its root so the caller can position it
 * through Place. While shown, Update polls the hidden panel every 0.08 s. It hashes its item,
 * effect and requirement lists and tooltip texts into three signatures and rebuilds only the part
 * whose signature changed. Clicks on rows and on the gold button are passed to the game's own
 * buttons. Any exception latches the static failure flag, and the game's panel is shown again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EpicMerchant
{
    /// <summary>
    /// Our own drawing of Epic Loot's tempering panel.  The game's panel stays alive but
    /// hidden; its item, effect and requirement lists, its texts and its buttons are read
    /// back through reflection every 80 ms off signatures, and every click is passed on to
    /// the game's own buttons.
    /// </summary>
    internal sealed class TemperView
    {
        /// <summary>
        /// W spans exactly three columns and their gaps: Pad 26 + C1 262 + Gap 18 + C2 262 + Gap 18
        /// + C3 308 + Pad 26 = 920.
        /// </summary>
        public const float W = 920f;
        public const float H = 660f;
        private const float Pad = 26f;
        private const float RowH = 60f;
        /// <summary>
        /// RowStep is RowH plus a 4 px gap, so n rows need n * 64 - 4 px of content height.
        /// </summary>
        private const float RowStep = 64f;
        private const float C1 = 262f;
        private const float C2 = 262f;
        private const float Gap = 18f;          // between panels
        private const float C3 = 308f;
        /// <summary>
        /// The body runs from 138 to 530; the wallet chips sit at 556 and the gold button at 548,
        /// below it.
        /// </summary>
        private const float BodyTop = 138f;
        private const float BodyH = 392f;

        private StoreGui _gui;
        private RectTransform _root;
        private CanvasGroup _group;

        // -- header -----------------------------------------------------------
        private TextMeshProUGUI _eyebrow, _title;

        // -- 1 source item ----------------------------------------------------
        private TextMeshProUGUI _h1, _h2, _h3;
        /// <summary>
        /// Item and effect rows are scrolled in the first two columns; requirements, descriptions
        /// and the log are in _side.
        /// </summary>
        private ScrollBox _items, _effects, _side;
        /// <summary>
        /// Row pools that only grow; rows past the current count are deactivated and reused, never
        /// destroyed.
        /// </summary>
        private readonly List<RowT> _itemRows = new(16), _effRows = new(8);
        private Sprite _rowOn, _rowHover, _frame;
        /// <summary>
        /// Signatures of the last built items, effects and side column; int.MinValue forces a
        /// rebuild on the next poll.
        /// </summary>
        private int _sigI = int.MinValue, _sigE = int.MinValue, _sigS = int.MinValue;
        /// <summary>
        /// Instance id of the selected item the effect list was last staggered for; 0 when nothing
        /// is selected.
        /// </summary>
        private int _effFor = int.MinValue;
        /// <summary>
        /// _stag and _effStag count seconds since the rows began fading in and stop growing at 2;
        /// _poll counts down to the next read of the hidden panel.
        /// </summary>
        private float _stag, _effStag, _poll;
        /// <summary>
        /// Vertical lossy scale of the root, used by Place so the 16-unit lift scales with the
        /// window.
        /// </summary>
        private float _ls = 1;
        /// <summary>
        /// The game's currently selected item and effect elements, refreshed each poll and compared
        /// in Paint for the selected highlight.
        /// </summary>
        private Component _selItem, _selEff;

        /// <summary>
        /// One pooled row; Index sets its fade-in delay, and Elem is the game element that a click
        /// is forwarded to.
        /// </summary>
        private sealed class RowT
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Bg, Icon, Rar, Ring;
            public TextMeshProUGUI Label;
            public Component Elem;
            /// <summary>
            /// Set and cleared by the row's pointer enter and exit handlers.
            /// </summary>
            public bool Hover;
            public int Index;
            /// <summary>
            /// False for effects whose game button is not interactable; such rows render at 60%
            /// alpha, show no hover and ignore clicks.
            /// </summary>
            public bool Enabled = true;
        }

        // -- 3 requirements, description and temper log -----------------------
        private TextMeshProUGUI _reqHead, _infoHead, _outHead, _logHead;
        private TextMeshProUGUI _info, _out, _log;
        /// <summary>
        /// Only four requirement rows exist; BuildSide shows at most the first four requirements.
        /// </summary>
        private readonly List<ReqRow> _reqs = new(4);
        private sealed class ReqRow
        {
            public RectTransform Root;
            public Image Icon;
            public TextMeshProUGUI Name, Amount;
        }

        // -- wallet and temper ------------------------------------------------
        private readonly Chip[] _wallet = new Chip[4];
        private GoldButton _btn;

        // -- driven ------------------------------------------------------------
        private bool _on;
        /// <summary>
        /// Cached from the hidden panel each poll, so Button can run every frame without
        /// reflection.
        /// </summary>
        private GameObject _progress;
        private Button _temperBtn, _cancelBtn;
        /// <summary>
        /// _btnLabel is the game's temper label, _btnLabelBusy the cancel label last shown while
        /// busy, _btnShown the temper label last applied; comparing them avoids calling SetLabel
        /// every frame.
        /// </summary>
        private string _btnLabel, _btnLabelBusy, _btnShown;
        /// <summary>
        /// True while the previous frame showed the progress state, so the first idle frame can
        /// restore the temper label.
        /// </summary>
        private bool _wasBusy;
        private string _lang;
        /// <summary>
        /// The TemperPanel component on the transform passed to Tick; refetched whenever that
        /// transform changes.
        /// </summary>
        private UnityEngine.Component _panel;

        /// <summary>
        /// TypeLookup.Find may yield null; a null PanelT makes Tick return null, and a null element
        /// type makes Kids return an empty list.
        /// </summary>
        private static readonly Type PanelT = TypeLookup.Find("EpicLoot.TemperPanel");
        /// <summary>
        /// Reads StoreGui's private m_trader field; Relocalize uses it for the eyebrow text.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        private static readonly Type ItemT = TypeLookup.Find("EpicLoot.ItemElement");
        private static readonly Type EffT = TypeLookup.Find("EpicLoot.EnchantmentElement");
        private static readonly Type ReqT = TypeLookup.Find("EpicLoot.RequirementElement");

        // -- lifecycle ----------------------------------------------------------

        private static TemperView _view;
        /// <summary>
        /// Once set, Tick returns null from then on; nothing in this class clears it.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Builds the whole hierarchy under the store GUI and leaves it inactive; Update activates
        /// it when the tempering panel should show.
        /// </summary>
        private TemperView(StoreGui gui)
        {
            _gui = gui;
            _rowOn = Skin.Sliced(60, Styles.RowOn);
            _rowHover = Skin.Sliced(60, Styles.RowHover);
            _frame = Skin.Box(48, 48, Styles.SlotHas);

            // Anchored at the centre with a top-left pivot; Place sets the world position every
            // frame anyway.
            _root = Ui.Node(gui.transform, "LanlaNia_Temper");
            _root.anchorMax = _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0, 1);
            _root.sizeDelta = new Vector2(W, H);
            _group = Ui.Group(_root);
            _group.blocksRaycasts = true; _group.interactable = true;

            Ui.Panel(_root, Skin.Sliced(64, Styles.Panel), Styles.Panel, true);
            // A clear full-size image takes raycasts so clicks on empty parts of the window do not
            // fall through to what lies behind.
            Ui.Img(_root, null, Palette.Clear).raycastTarget = true;
            _root.gameObject.AddComponent<UIInputHandler>();

            var eb = TextStyle.SemiBold(12, Palette.Brass, 3);
            var ti = TextStyle.Display(30, Palette.Gold, 7);
            _eyebrow = Ui.Label(_root, "e", eb, 0, Pad, Pad + eb.Baseline(1.3f), 380, TextAlignmentOptions.TopLeft);
            _eyebrow.fontStyle = FontStyles.UpperCase;
            // The title sits one eyebrow line (12 * 1.3 = 15.6 px) plus 4 px below the eyebrow,
            // offset by its own baseline.
            _title = Ui.Label(_root, "t", ti, 0, Pad, Pad + eb.Size * 1.3f + 4 + ti.Baseline(1.1f), 520, TextAlignmentOptions.TopLeft);
            Ui.Img(Ui.TL(_root, "rule", Pad, 100, W - Pad * 2, 1),
                Skin.HGradient(128, Palette.Brass55), Color.white);

            // Three columns: the items, their effects, and a side column holding the
            // requirements, the description and the temper log.
            var ch = TextStyles.CardLabel;
            _h1 = Ui.Label(_root, "h1", ch, 0, Pad, BodyTop - 30 + ch.Baseline(1.3f), C1, TextAlignmentOptions.TopLeft);
            _h2 = Ui.Label(_root, "h2", ch, 0, Pad + C1 + Gap, BodyTop - 30 + ch.Baseline(1.3f), C2, TextAlignmentOptions.TopLeft);
            _h3 = Ui.Label(_root, "h3", ch, 0, Pad + C1 + Gap + C2 + Gap, BodyTop - 30 + ch.Baseline(1.3f), C3, TextAlignmentOptions.TopLeft);

            _items = Column(Pad, C1);
            _effects = Column(Pad + C1 + Gap, C2);

            const float sx = Pad + C1 + Gap + C2 + Gap;
            // A well behind the side column.
            const float well = 316;
            Ui.Skinned(Ui.TL(_root, "sbox", sx - 4, BodyTop - 6, well, BodyH + 12),
                Skin.Sliced(40, new BoxStyle(10, new Color(0, 0, 0, 0.2f),
                    Palette.Rgba(214, 178, 110, 0.08f))), sliced: true);

            // The side column is 294 px wide (308 - 14) and begins 2 px inside the well.
            _side = new ScrollBox(_root, "side", C3 - 14, BodyH, 40);
            _side.Place(sx + 2, BodyTop, C3 - 14, BodyH);
            var sec = TextStyle.SemiBold(11, Palette.Brass, 2);
            var body = TextStyle.Body(14, Palette.Linen);
            _reqHead = Section("rq", sec);
            _infoHead = Section("if", sec);
            _outHead = Section("ou", sec);
            _logHead = Section("lg", sec);
            // All four requirement rows start at the top; BuildSide positions and shows the ones
            // in use.
            for (int i = 0; i < 4; i++)
            {
                var q = new ReqRow();
                q.Root = Ui.TL(_side.Content, "q" + i, 0, 0, C3 - 14, 34);
                q.Icon = Ui.Img(Ui.TL(q.Root, "i", 4, 3, 28, 28));
                q.Icon.preserveAspect = true;
                var rn = TextStyle.Body(14, Palette.Parchment);
                q.Name = Ui.Label(q.Root, "n", rn, 0, 40, (34 - rn.Size * 1.3f) / 2 + rn.Baseline(1.3f),
                    204, TextAlignmentOptions.TopLeft);
                q.Name.overflowMode = TextOverflowModes.Ellipsis;
                var ra = TextStyle.Bold(15, Palette.Gold);
                q.Amount = Ui.Label(q.Root, "a", ra, 1, -6, (34 - ra.Size * 1.3f) / 2 + ra.Baseline(1.3f),
                    50, TextAlignmentOptions.TopRight);
                _reqs.Add(q);
            }
            _info = Block("info", body);
            _out = Block("out", body);
            _log = Block("log", body);

            const float by = 556;
            // Chips start 110 px wide at x = Pad; Wallet resizes and repositions them to fit their
            // figures on each poll.
            for (int i = 0; i < 4; i++) _wallet[i] = MakeChip(Ui.TL(_root, "w" + i, Pad, by, 110, 28));
            // The button is as wide as the side column; its -548 y is measured down from the
            // top-left pivot.
            _btn = new GoldButton(_root, "btn", C3, BtnClick, 52, false);
            _btn.Root.anchoredPosition = new Vector2(sx, -548);

            // Stays inactive until Update sees the store open with the panel present.
            _root.gameObject.SetActive(false);
        }

        // An outline ring at the slot's own rect.  Built once.
        private static Sprite _ringSprite;
        /// <summary>
        /// Shared by every item row.
        /// </summary>
        private static Sprite RingSprite()
        {
            return _ringSprite ??= Skin.Sliced(24, new BoxStyle(9, Palette.Clear, Color.white, 1.5f), 0);
        }

        // Either the gradient or the outline, as the setting picks, in the rarity's colour.
        private static void Rarity(Image grad, Image ring, bool on, Color c)
        {
            // The setting is read on every call, so a change applies the next time the items are
            // rebuilt.
            bool o = Plugin.RarityLook.Value == Plugin.RarityStyle.Outline;
            grad.enabled = on && !o; ring.enabled = on && o;
            if (on)
            {
                grad.color = new Color(c.r, c.g, c.b, LanlaNia.Components.Slot.RarAlpha);
                ring.color = new Color(c.r, c.g, c.b, 0.85f);
            }
        }

        /// <summary>
        /// The frame extends 4 px left, 4 px right, 6 px above and 6 px below the scroll box, which
        /// itself is 10 px narrower than the column.
        /// </summary>
        private ScrollBox Column(float x, float w)
        {
            // A frame behind every column.
            Ui.Skinned(Ui.TL(_root, "cbox", x - 4, BodyTop - 6, w + 8, BodyH + 12),
                Skin.Sliced(40, new BoxStyle(10, new Color(0, 0, 0, 0.26f),
                    Palette.Rgba(214, 178, 110, 0.1f))), sliced: true);
            var b = new ScrollBox(_root, "col", w - 10, BodyH, 128);
            b.Place(x, BodyTop, w - 10, BodyH);
            return b;
        }

        /// <summary>
        /// Side-column header label; BuildSide's Place positions it and hides it when empty.
        /// </summary>
        private TextMeshProUGUI Section(string name, TextStyle st)
        {
            var t = Ui.Label(_side.Content, name, st, 0, 4, st.Baseline(1.3f),
                288, TextAlignmentOptions.TopLeft);
            t.fontStyle = FontStyles.UpperCase;
            return t;
        }

        /// <summary>
        /// Wrapped rich-text body for the side column; its height is measured and set in the Block
        /// overload below.
        /// </summary>
        private TextMeshProUGUI Block(string name, TextStyle st)
        {
            var t = Ui.Label(_side.Content, name, st, 0, 4, st.Baseline(1.4f),
                284, TextAlignmentOptions.TopLeft);
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            return t;
        }

        private sealed class Chip
        {
            public RectTransform Root; public Image Icon; public TextMeshProUGUI Text;
        }

        /// <summary>
        /// Icon at the left, figure from x = 32, centred in the 28 px height: (28 - 18 * 1.3) / 2 =
        /// 2.3 px plus the baseline.
        /// </summary>
        private static Chip MakeChip(RectTransform host)
        {
            var c = new Chip { Root = host };
            c.Icon = Ui.Icon(c.Root, "i", null, Color.white, 0f, 0.5f, 0, 0, 26);
            c.Icon.preserveAspect = true;
            var st = TextStyle.Bold(18, Palette.Gold);
            // The 90 px width is provisional; Wallet narrows it to the measured figure.
            c.Text = Ui.Label(c.Root, "t", st, 0, 32, (28 - st.Size * 1.3f) / 2 + st.Baseline(1.3f), 90, TextAlignmentOptions.TopLeft);
            return c;
        }

        // -- entry points -------------------------------------------------------

        // Hides Epic Loot's panel as it shows, while ours stands in for it.
        public static void OnShown(UnityEngine.Component __instance)
        {
            // With a gamepad active, or the override off, the game's panel is left as it is.
            if (Plugin.Active && Plugin.OverrideEpicMerchant.Value && !ZInput.IsGamepadActive())
                Mer.Hide(__instance, true);
        }

        // Once per frame.  Returns our root while it is up or fading out, else null.
        public static RectTransform Tick(StoreGui gui, Transform tp, bool storeOpen)
        {
            // After a failure, or without the panel type, the caller gets null and the game's
            // panel stays.
            if (_failed || PanelT == null) return null;
            bool ours = Plugin.Active && Plugin.OverrideEpicMerchant.Value;

            // Unity's overloaded null check catches a root destroyed with the GUI; the view is
            // then rebuilt on demand.
            if (_view != null && !_view._root) _view = null;
            if (_view == null)
            {
                // The view is only built when the override is on and a panel transform exists.
                if (!ours || !tp) return null;
                try { _view = new TemperView(gui); }
                catch (Exception e) // the game under us rebuilt; never break its window
                {
                    _failed = true;
                    Plugin.Log.LogWarning("LanlaNia: the Epic Loot tempering window could not be built, the original panel stays: " + e);
                    return null;
                }
            }

            // The view shows only if every condition holds: override on, store open, panel
            // transform active, no gamepad.
            bool want = ours && storeOpen && tp && tp.gameObject.activeInHierarchy
                && !ZInput.IsGamepadActive();
            try { _view.Update(want, tp, ours); }
            catch (Exception e)
            {
                // Epic Loot's internals have moved: get its panel back, show nothing of ours.
                _failed = true;
                Plugin.Log.LogWarning("LanlaNia: the Epic Loot tempering window stopped, the original panel is back: " + e);
                if (tp) Mer.Hide(tp.GetComponent(PanelT), false);
                _view._root.gameObject.SetActive(false);
                _view._on = false;
                return null;
            }

            // The root is still returned while fading out so the caller keeps placing it until
            // alpha reaches 0.
            return (_view._on || _view._group.alpha > 0f) ? _view._root : null;
        }

        private float _open;
        /// <summary>
        /// Ignores any root but the current view's, so a stale caller cannot move it.
        /// </summary>
        public static void Place(RectTransform root, Vector3 topLeft)
        {
            if (_view == null || _view._root != root) return;
            _view._ls = root.lossyScale.y;
            // It lifts into place as it opens, on the same ease-out as the fade.
            var o = 1 - (1 - _view._open) * (1 - _view._open) * (1 - _view._open);
            // The lift uses the same cubic ease-out as the open animation: at _open 0.5 the ease
            // is 0.875, so the window sits 16 * 0.125 = 2 units low.
            var p = topLeft + new Vector3(0, -(1 - o) * 16 * _view._ls, 0);
            if (root.position != p) root.position = p;
        }

        // -- per frame ----------------------------------------------------------

        private void Update(bool want, Transform tp, bool ours)
        {
            // Refetched only when the transform changes, sparing a GetComponent call every frame.
            if (tp && (_panel == null || _panel.transform != tp)) _panel = tp.GetComponent(PanelT);
            // Not ours any more: give Epic Loot its panel back.
            if (!ours && _panel) { Mer.Hide(_panel, false); _panel = null; }
            // Without the game's panel there is nothing to mirror, so the view stays closed.
            if (want && !_panel) want = false;

            // Only a change of state runs the open setup below; closing just lets the fade-out
            // run.
            if (want != _on)
            {
                _on = want;
                if (want)
                {
                    _root.gameObject.SetActive(true);
                    Mer.Hide(_panel, true);
                    // Resetting the signatures to int.MinValue forces every list to rebuild on the
                    // first poll, and clearing _lang forces Relocalize.
                    _open = 0; _stag = 0; _effStag = 0; _sigI = _sigE = _sigS = int.MinValue;
                    _lang = null;
                    // A pointer exit can be missed while the window is hidden, so stale hovers are
                    // cleared.
                    foreach (var r in _itemRows) r.Hover = false;
                    foreach (var r in _effRows) r.Hover = false;
                    Tooltip.Attach(_gui.transform);
                }
            }

            // Clamped to 0.05 s so a long frame cannot jump the animation forward.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (!_on)
            {
                if (_group.alpha > 0)
                {
                    // At 7 per second a full close takes about 0.14 s; the scale shrinks only to
                    // 97%.
                    _open = Mathf.MoveTowards(_open, 0, dt * 7);
                    _group.alpha = _open;
                    var s = MerchantView.Scale() * (0.97f + 0.03f * _open);
                    _root.localScale = new Vector3(s, s, 1);
                    // Deactivated once fully faded, which stops this branch until the next open.
                    if (_open <= 0) _root.gameObject.SetActive(false);
                }
                // While closing, clicks pass through to whatever lies beneath.
                _group.blocksRaycasts = false;
                return;
            }

            _group.blocksRaycasts = true;
            if (_open < 1)
            {
                // Opening takes 0.28 s. Alpha is the eased value times 1.4, so the window is
                // opaque by eased 0.714, about a third of the way in, while the scale keeps
                // easing.
                _open = Mathf.MoveTowards(_open, 1, dt / 0.28f);
                var a = 1 - (1 - _open) * (1 - _open) * (1 - _open);
                _group.alpha = Mathf.Clamp01(a * 1.4f);
            }
            var o = 1 - (1 - _open) * (1 - _open) * (1 - _open);
            // Scale runs from 94% to 100% of MerchantView's scale on the same ease.
            var s2 = MerchantView.Scale() * (0.94f + 0.06f * o);
            if (_root.localScale.x != s2) _root.localScale = new Vector3(s2, s2, 1);
            // The rows fade in on a slight stagger behind the shell.
            if (_stag < 2) _stag += dt;
            if (_effStag < 2) _effStag += dt;

            if (_lang != Loc.Stamp) { _lang = Loc.Stamp; Relocalize(); }

            // Uses the unclamped delta; _poll is reset to 0.08 s rather than accumulated, so a
            // long frame does not cause repeated reads.
            _poll -= Time.unscaledDeltaTime;
            if (_poll <= 0)
            {
                _poll = 0.08f;
                int i = SigItems(); if (i != _sigI) { _sigI = i; BuildItems(); }
                int e = SigEffects();
                if (e != _sigE)
                {
                    _sigE = e;
                    var sel = Mer.Raw(_panel, "selectedItemElement") as UnityEngine.Component;
                    int sid = sel ? sel.GetInstanceID() : 0;
                    // The effect stagger restarts only when the selected item changed, so effect
                    // updates for the same item do not fade in again.
                    if (sid != _effFor) { _effFor = sid; _effStag = 0; }
                    BuildEffects();
                }
                int s = SigSide(); if (s != _sigS) { _sigS = s; BuildSide(); }
                Wallet();

                // Read on every poll, even when no signature changed, because selection and button
                // state are not part of any signature.
                _selItem = Mer.Raw(_panel, "selectedItemElement") as UnityEngine.Component;
                _selEff = Mer.Raw(_panel, "selectedEnchantmentElement") as UnityEngine.Component;
                _progress = Mer.Get<GameObject>(_panel, "progressPanel");
                _temperBtn = Mer.Get<Button>(_panel, "temperButton");
                _cancelBtn = Mer.Get<Button>(_panel, "cancelButton");
                // The temper label is read off the game's button text, including inactive
                // children.
                var gold = _temperBtn ? _temperBtn.GetComponentInChildren<TMP_Text>(true) : null;
                _btnLabel = gold ? gold.text : "";
            }

            // Paint and Button run every frame on the values cached by the last poll.
            Paint(_itemRows, _stag, true);
            Paint(_effRows, _effStag, false);
            Button();
            // Each scroll box ticks against the root every frame.
            _items.Tick(_root);
            _effects.Tick(_root);
            _side.Tick(_root);
        }

        /// <summary>
        /// Finds a TMP_Text by child path under the game's panel; returns null if either is
        /// missing.
        /// </summary>
        private TMP_Text Title(string path)
        {
            var t = _panel ? _panel.transform.Find(path) : null;
            return t ? t.GetComponent<TMP_Text>() : null;
        }

        /// <summary>
        /// Copies the game's localized texts; the window title reuses the temper button's label.
        /// </summary>
        private void Relocalize()
        {
            var tr = TraderRef.Invoke(_gui);
            _eyebrow.text = tr ? StoreView.TraderName(tr) : "";
            var gold = Mer.Get<Button>(_panel, "temperButton");
            var gl = gold ? gold.GetComponentInChildren<TMP_Text>(true) : null;
            _title.text = gl ? gl.text : "";

            var a = Title("Inventory/Title"); _h1.text = a ? a.text : "";
            var b = Title("Enchantments/Title"); _h2.text = b ? b.text : "";
            // The third column has no heading; its sections carry their own.
            _h3.text = "";
            var c = Title("Requirements/Title"); _reqHead.text = c ? c.text : "";
            var n = Title("Info/Title"); _infoHead.text = n ? n.text : "";
            var o = Title("Tooltip/Title"); _outHead.text = o ? o.text : "";
            var lg = Title("Log/Title"); _logHead.text = lg ? lg.text : "";
            // Rebuilds every list, since their texts come from the newly localized panel.
            _sigI = _sigE = _sigS = int.MinValue;
        }

        // -- rows ----------------------------------------------------------------

        private readonly List<UnityEngine.Component> _kids = new(16);

        /// <summary>
        /// Returns a shared buffer that the next call overwrites, so callers finish iterating
        /// before calling Kids again. Children with activeSelf false, or without the given
        /// component, are skipped.
        /// </summary>
        private List<UnityEngine.Component> Kids(string field, Type type)
        {
            _kids.Clear();
            var root = Mer.Get<RectTransform>(_panel, field);
            if (!root || type == null) return _kids;
            for (int i = 0; i < root.childCount; i++)
            {
                var t = root.GetChild(i);
                if (!t.gameObject.activeSelf) continue;
                var c = t.GetComponent(type);
                if (c) _kids.Add(c);
            }
            return _kids;
        }

        // What the list currently holds, by identity and shown label, plus the language.
        private int SigItems()
        {
            // Combined with the 17/31 scheme; overflow wraps in C#'s default unchecked arithmetic.
            // The Loc.Stamp term makes a language change alter the signature as well.
            int h = 17;
            foreach (var c in Kids("itemListRoot", ItemT))
            { h = h * 31 + c.GetInstanceID(); var l = Mer.Get<TMP_Text>(c, "label"); h = h * 31 + (l ? l.text.GetHashCode() : 0); }
            return h * 31 + Loc.Stamp.GetHashCode();
        }

        private int SigEffects()
        {
            int h = 17;
            foreach (var c in Kids("enchantmentsListRoot", EffT))
            {
                h = h * 31 + c.GetInstanceID();
                var l = Mer.Get<TMP_Text>(c, "label");
                var b = Mer.Get<Button>(c, "button");
                // The interactable bit is included so a change in an effect's availability
                // triggers a rebuild.
                h = h * 31 + (l ? l.text.GetHashCode() : 0) + (b && b.interactable ? 1 : 0);
            }
            return h;
        }

        private int SigSide()
        {
            int h = 17;
            // The three tooltip texts and each requirement's label, its enabled state and its
            // amount feed the side signature; inventory counts do not.
            h = h * 31 + Txt("infoTooltip").GetHashCode();
            h = h * 31 + Txt("itemTooltip").GetHashCode();
            h = h * 31 + Txt("logTooltip").GetHashCode();
            foreach (var c in Kids("requirementListRoot", ReqT))
            {
                var l = Mer.Get<TMP_Text>(c, "label");
                var a = Mer.Get<TMP_Text>(c, "amount");
                h = h * 31 + (l ? l.text.GetHashCode() + (l.enabled ? 1 : 0) : 0) + (a ? a.text.GetHashCode() : 0);
            }
            return h;
        }

        // The text property, resolved once per concrete label type.
        private static readonly Dictionary<Type, PropertyInfo> TextProps = new(2);

        private string Txt(string field)
        {
            var o = Mer.Raw(_panel, field);
            if (o == null) return "";
            var ty = o.GetType();
            // The "text" property is looked up once per runtime type; a type without one caches
            // null and yields "".
            if (!TextProps.TryGetValue(ty, out var p)) TextProps[ty] = p = ty.GetProperty("text");
            return p?.GetValue(o) as string ?? "";
        }

        /// <summary>
        /// Returns pooled row i, reactivating it, or creates it. Creating appends, so callers ask
        /// for indices in order starting at 0, as the Build methods do.
        /// </summary>
        private RowT RowAt(List<RowT> list, ScrollBox box, float w, int i, bool item)
        {
            if (i < list.Count)
            {
                var r = list[i];
                if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
                return r;
            }
            var row = new RowT();
            float rw = w - 10;
            // New rows are placed by index; the Build methods set the position again on every
            // rebuild.
            row.Root = Ui.TL(box.Content, "r" + i, 0, i * RowStep, rw, RowH);
            row.Group = row.Root.gameObject.AddComponent<CanvasGroup>();
            row.Bg = Ui.Img(Ui.Stretch(row.Root, "bg"), _rowOn, Color.white);
            row.Bg.type = Image.Type.Sliced; row.Bg.enabled = false;
            // A clear image over the row takes raycasts so hover and click cover the whole row;
            // the visuals above it have raycasts disabled.
            Ui.Img(row.Root, null, Palette.Clear).raycastTarget = true;

            // Effect rows start their label at 12 px; item rows shift it to 66 px, past the 48 px
            // slot frame at x = 8.
            float x = 12;
            if (item)
            {
                Ui.Img(Ui.TL(row.Root, "fr", 8, 6, 48, 48), _frame).raycastTarget = false;
                row.Rar = Ui.Img(Ui.TL(row.Root, "rar", 9, 7, 46, 46),
                    LanlaNia.Components.Slot.RarSprite(46), Color.white);
                row.Rar.raycastTarget = false; row.Rar.enabled = false;
                row.Ring = Ui.Img(Ui.TL(row.Root, "ring", 8, 6, 48, 48), RingSprite(), Color.white);
                row.Ring.type = Image.Type.Sliced;
                row.Ring.raycastTarget = false; row.Ring.enabled = false;
                row.Icon = Ui.Img(Ui.TL(row.Root, "i", 15, 13, 34, 34));
                row.Icon.preserveAspect = true;
                row.Icon.raycastTarget = false; // the rule: nothing visual claims a hover
                x = 66;
            }
            var nameSt = TextStyle.Medium(15, Palette.Parchment);
            // The label box is two lines tall (15 * 2.6 = 39 px) and centred in the 60 px row: (60
            // - 39) / 2 = 10.5 px plus the baseline.
            row.Label = Ui.Label(row.Root, "n", nameSt, 0, x, (RowH - nameSt.Size * 2.6f) / 2 + nameSt.Baseline(1.3f),
                rw - x - 10, TextAlignmentOptions.TopLeft);
            row.Label.richText = true;
            row.Label.textWrappingMode = TextWrappingModes.Normal;
            row.Label.overflowMode = TextOverflowModes.Ellipsis;
            row.Label.rectTransform.sizeDelta = new Vector2(rw - x - 10, nameSt.Size * 2.6f + 2);

            // The row's own highlight is the hover; a click goes to the game's element.
            var ih = row.Root.gameObject.AddComponent<UIInputHandler>();
            // The lambdas capture this row object, so each handler affects only its own row.
            ih.m_onPointerEnter = _ => row.Hover = true;
            ih.m_onPointerExit = _ => row.Hover = false;
            ih.m_onLeftClick = _ => OnRow(row);
            list.Add(row);
            return row;
        }

        /// <summary>
        /// Mirrors the game's item list into pooled rows, copying icon, rarity background and label
        /// from each element.
        /// </summary>
        private void BuildItems()
        {
            int n = 0;
            foreach (var el in Kids("itemListRoot", ItemT))
            {
                // 262 is the C1 column width, giving rows of 252 px.
                var row = RowAt(_itemRows, _items, 262, n, true);
                row.Index = n; row.Elem = el;
                row.Root.anchoredPosition = new Vector2(0, -n * RowStep);
                var icon = Mer.Get<Image>(el, "icon");
                var bg = Mer.Get<Image>(el, "MagicBG");
                var lb = Mer.Get<TMP_Text>(el, "label");
                row.Icon.sprite = icon ? icon.sprite : null;
                // The icon is shown only when a sprite was found, and the state is written only
                // when it differs.
                if (row.Icon.enabled != (bool)row.Icon.sprite) row.Icon.enabled = row.Icon.sprite;
                // A MagicBG with zero alpha counts as no rarity.
                Rarity(row.Rar, row.Ring, bg && bg.color.a > 0, bg ? bg.color : Palette.Clear);
                row.Label.text = lb ? lb.text : "";
                n++;
            }
            // Surplus pooled rows are hidden rather than destroyed.
            for (int i = n; i < _itemRows.Count; i++) _itemRows[i].Root.gameObject.SetActive(false);
            // The trailing 4 px gap is dropped: three rows give 2 * 64 + 60 = 188.
            _items.SetContentHeight(Mathf.Max(0, n * RowStep - 4));
        }

        /// <summary>
        /// Same as BuildItems for the effect list, with no icon and with availability taken from
        /// each element's button.
        /// </summary>
        private void BuildEffects()
        {
            int n = 0;
            foreach (var el in Kids("enchantmentsListRoot", EffT))
            {
                var row = RowAt(_effRows, _effects, 262, n, false);
                row.Index = n; row.Elem = el;
                row.Root.anchoredPosition = new Vector2(0, -n * RowStep);
                var lb = Mer.Get<TMP_Text>(el, "label");
                var b = Mer.Get<Button>(el, "button");
                // A button the game left non-interactable marks the effect as unavailable.
                row.Enabled = !b || b.interactable;
                row.Label.text = lb ? lb.text : "";
                // Unavailable effects get a dim label on top of the 60% alpha that Paint applies.
                row.Label.color = row.Enabled ? Palette.Parchment : Palette.Hex(0x7A7064, 1f);
                n++;
            }
            for (int i = n; i < _effRows.Count; i++) _effRows[i].Root.gameObject.SetActive(false);
            _effects.SetContentHeight(Mathf.Max(0, n * RowStep - 4));
        }

        // -- the third column: requirements, description, temper log ---------------

        private void BuildSide()
        {
            // y is the running top of the next block in side-column content space; w matches the
            // body label width.
            float y = 4;
            float w = 284;

            // The requirement header reserves 20 px even when it is hidden for having no text.
            y = Place(_reqHead, y, 20);
            int n = 0;
            foreach (var el in Kids("requirementListRoot", ReqT))
            {
                // Requirements beyond the four pooled rows are not shown.
                if (n >= _reqs.Count) break;
                var q = _reqs[n++];
                var lb = Mer.Get<TMP_Text>(el, "label");
                var am = Mer.Get<TMP_Text>(el, "amount");
                var icon = Mer.Get<Image>(el, "icon");
                // Requirements with a disabled or empty label are hidden and take no space.
                bool on = lb && lb.enabled && !string.IsNullOrEmpty(lb.text);
                q.Root.gameObject.SetActive(on);
                if (!on) continue;
                // What it counts is read off the requirement behind the element.
                object req = Mer.Raw(el, "_requirement");
                var item = Mer.Raw(req, "item") as ItemDrop;
                // A missing or non-int amount counts as 0 needed, which any inventory meets.
                int needed = Mer.Raw(req, "amount") is int a ? a : 0;
                // Counts the item in the local player's inventory by its shared name; with no
                // player or no item, 0 is had.
                int have = Player.m_localPlayer && item
                    ? Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name, -1) : 0;
                // The no-cost cheat counts as meeting every requirement.
                bool meets = have >= needed
                              || (Player.m_localPlayer && Player.m_localPlayer.NoCostCheat());
                q.Icon.sprite = icon ? icon.sprite : null;
                if (q.Icon.enabled != (bool)q.Icon.sprite) q.Icon.enabled = q.Icon.sprite;
                q.Name.text = lb.text;
                q.Amount.text = am ? am.text : "";
                // Gold when met, red when short; the amount text itself is copied from the game's
                // element.
                q.Amount.color = meets ? Palette.Gold : Palette.Hex(0xE2675C, 1f);
                q.Root.anchoredPosition = new Vector2(0, -y);
                y += 36;
            }
            // Unused requirement rows, including any skipped above, are hidden.
            for (int i = n; i < _reqs.Count; i++) _reqs[i].Root.gameObject.SetActive(false);

            // A 10 px gap separates the requirements from the text sections.
            y += 10;
            y = Block(_infoHead, _info, Txt("infoTooltip"), y, w);
            y = Block(_outHead, _out, Txt("itemTooltip"), y, w);
            y = Block(_logHead, _log, Txt("logTooltip"), y, w);
            // The final y becomes the scrollable height, so empty sections add nothing.
            _side.SetContentHeight(y);
        }

        /// <summary>
        /// Positions a header 2 px below y and returns y + h; the label is hidden when its text is
        /// empty, but y still advances by h.
        /// </summary>
        private float Place(TextMeshProUGUI t, float y, float h)
        {
            t.gameObject.SetActive(t.text.Length > 0);
            t.rectTransform.anchoredPosition = new Vector2(4, -(y + 2));
            return y + h;
        }

        /// <summary>
        /// Places a header and wrapped body at y and returns the y after them; an empty text hides
        /// both and returns y unchanged. For y 100 and a 60 px body, the body sits at 122 and the
        /// call returns 198.
        /// </summary>
        private float Block(TextMeshProUGUI head, TextMeshProUGUI body, string text, float y, float w)
        {
            bool on = !string.IsNullOrEmpty(text);
            head.gameObject.SetActive(on); body.gameObject.SetActive(on);
            if (!on) return y;
            head.rectTransform.anchoredPosition = new Vector2(4, -(y + 2));
            // 22 px is reserved for the header above the body.
            y += 22;
            body.text = text;
            var sz = Ui.Measure(body, text, w);
            body.rectTransform.anchoredPosition = new Vector2(4, -y);
            body.rectTransform.sizeDelta = new Vector2(w, sz.y + 4);
            // The body box gets 4 px of slack, and 16 px separate it from the next section.
            return y + sz.y + 16;
        }

        // -- driving the row ------------------------------------------------------

        // A click presses the game's own button on the element, as a vanilla click does.
        private void OnRow(RowT r)
        {
            // Destroyed elements and unavailable effects ignore the click.
            if (!r.Elem || !r.Enabled) return;
            var b = Mer.Get<Button>(r.Elem, "button");
            // The listener is invoked directly rather than through Mer.Press.
            if (b) b.onClick.Invoke();
            Click.Play();
            // Effects and the side column are re-hashed on the next frame, since selecting an item
            // changes both.
            _sigE = int.MinValue; _sigS = int.MinValue; _poll = 0;
        }

        /// <summary>
        /// Sets each active row's fade-in alpha and its background: the selected sprite for the
        /// game's selected element, the hover sprite for enabled hovered rows, or none.
        /// </summary>
        private void Paint(List<RowT> rows, float stag, bool item)
        {
            var sel = item ? _selItem : _selEff;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (!r.Root.gameObject.activeSelf) continue;
                // Each row starts 0.02 s after the one above and fades over 0.16 s with a
                // quadratic ease-out. At stag 0.18, row 5 has t = (0.18 - 0.1) / 0.16 = 0.5, so
                // alpha is 0.75.
                float t = Mathf.Clamp01((stag - r.Index * 0.02f) / 0.16f);
                float a = 1 - (1 - t) * (1 - t);
                float alpha = r.Enabled ? a : a * 0.6f;
                if (r.Group.alpha != alpha) r.Group.alpha = alpha;

                // The comparison uses Unity's object equality; a selected row is highlighted even
                // if disabled.
                UnityEngine.Sprite bg = (r.Elem && (UnityEngine.Object)r.Elem == (UnityEngine.Object)sel)
                    ? _rowOn : (r.Hover && r.Enabled ? _rowHover : null);
                if ((UnityEngine.Object)bg == null)
                {
                    if (r.Bg.enabled) r.Bg.enabled = false;
                    continue;
                }
                // Sprite and enabled state are written only when changed, to avoid dirtying the
                // canvas every frame.
                if ((UnityEngine.Object)r.Bg.sprite != (UnityEngine.Object)bg) r.Bg.sprite = bg;
                if (!r.Bg.enabled) r.Bg.enabled = true;
            }
        }

        // -- wallet and the button ------------------------------------------------

        private void Wallet()
        {
            // Four panel texts map in order to the four chips and to Mer.Coin(i).
            string[] ids = { "coinsText", "forestText", "ironText", "goldText" };
            float x = Pad;
            for (int i = 0; i < 4; i++)
            {
                var c = _wallet[i];
                var t = Mer.Get<TMP_Text>(_panel, ids[i]);
                string v = t ? t.text : "0";
                // The first chip is always shown, even at "0" or with no text; the others are
                // hidden when zero or empty.
                if (i > 0 && (v == "0" || v.Length == 0)) { c.Root.gameObject.SetActive(false); continue; }
                c.Root.gameObject.SetActive(true);
                c.Icon.sprite = Mer.Coin(i);
                c.Text.text = v;
                // The chip fits the figure, with no dead space on either side of the number.
                float nw = Mathf.Ceil(Ui.Measure(c.Text, v).x);
                // The chip is 38 px of icon and padding plus the figure's width. A 40 px figure
                // gives a 78 px chip, and the next chip starts 78 + 18 = 96 px further right.
                c.Root.sizeDelta = new Vector2(38 + nw, 28);
                c.Text.rectTransform.sizeDelta = new Vector2(nw + 6, c.Text.rectTransform.sizeDelta.y);
                c.Root.anchoredPosition = new Vector2(x, c.Root.anchoredPosition.y);
                x += 38 + nw + Gap;
            }
        }

        /// <summary>
        /// Mirrors the game's state on the gold button each frame: cancel label and progress while
        /// the progress panel is up, else the temper label and the temper button's interactable
        /// state.
        /// </summary>
        private void Button()
        {
            // A running temper shows as the game's progress panel being active.
            if (_progress && _progress.activeSelf)
            {
                var cancel = Mer.LabelOf(_cancelBtn ? _cancelBtn.gameObject : null);
                if (cancel != _btnLabelBusy) { _btnLabelBusy = cancel; _btn.SetLabel(cancel); }
                _btn.SetEnabled(true);
                // A missing or non-float timer reads as 0, an empty bar.
                var timer = Mer.Raw(_panel, "progressTimer") is float tt ? tt : 0;
                // Filled over the timer's two seconds.
                _btn.SetProgress(Mathf.Clamp01(timer / 2));
                _wasBusy = true;
                return;
            }
            if (_wasBusy)
            {
                _wasBusy = false;
                _btnLabelBusy = null;
                _btnShown = null; // the temper label is set again
                // -1 is the value passed once the busy state ends.
                _btn.SetProgress(-1);
            }
            // The label is applied only when it changed since it was last shown.
            if (_btnLabel != _btnShown) { _btnShown = _btnLabel; _btn.SetLabel(_btnLabel); }
            // Follows the game's temper button, so the view never allows a temper the game would
            // refuse.
            _btn.SetEnabled(_temperBtn && _temperBtn.interactable);
        }

        // Cancels a running temper, else starts one, through the game's own buttons.
        private void BtnClick()
        {
            // The progress panel is read fresh here rather than from the poll cache, so the choice
            // between cancel and temper matches the panel's state at the moment of the click.
            var prog = Mer.Get<GameObject>(_panel, "progressPanel");
            if (prog && prog.activeSelf)
                Mer.Press(Mer.Get<Button>(_panel, "cancelButton"));
            else
                Mer.Press(Mer.Get<Button>(_panel, "temperButton"));
            // A click may tick over the log and the counters; nothing else needs it.
            _sigS = int.MinValue; _poll = 0;
        }
    }
}
