/*
 * Restyles a settings screen built from the menu's settings prefab, and keeps its layout and
 * animation running while it is shown. Warm builds a styled copy under a hidden holder, Open gives
 * that copy to the menu through private fields reached by reflection, and Attach styles a live
 * object in place. Build first styles the known pages, recording each styled component's instance
 * ID in _seen. Scan then runs a generic pass over every component not yet recorded and not under a
 * SkinMark. LateUpdate scans again when the hierarchy grows, lays the screen out again when the
 * canvas size or scale changes, and drives the reveal, tab-switch and wheel-scroll animations.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = UnityEngine.UI.Shadow;

namespace LanlaNia.Hud
{
    // Restyles the stock settings panel. The skin tree is built once on a prefab instance parked
    // in an inactive holder, then Open() swaps it into the menu.
    public sealed class SettingsSkin : MonoBehaviour
    {
        /// <summary>
        /// Accessor for Menu's private "m_settingsInstance". Warm reads it so it does not build a
        /// copy while the menu already has a settings object. Open writes the pooled copy into it
        /// so the menu treats that copy as its own.
        /// </summary>
        private static readonly AccessTools.FieldRef<Menu, GameObject> Inst = AccessTools.FieldRefAccess<Menu, GameObject>("m_settingsInstance");
        /// <summary>
        /// Static scratch buffers shared by every instance. Each pass fills one with
        /// GetComponentsInChildren, walks it and clears it, so the buffers hold no references
        /// between calls. The numbers are starting capacities, not limits.
        /// </summary>
        private static readonly List<Button> Bs = new List<Button>(128);
        private static readonly List<Toggle> Ts = new List<Toggle>(96);
        private static readonly List<Slider> Ss = new List<Slider>(48);
        private static readonly List<TMP_Dropdown> Ds = new List<TMP_Dropdown>(16);
        private static readonly List<Scrollbar> Sbs = new List<Scrollbar>(16);
        private static readonly List<Image> Is = new List<Image>(512);
        private static readonly List<TextMeshProUGUI> Ms = new List<TextMeshProUGUI>(512);
        private static readonly List<UnityEngine.UI.Text> Xs = new List<UnityEngine.UI.Text>(8);
        private static readonly List<Shadow> Shs = new List<Shadow>(32);
        private static readonly List<Component> Cs = new List<Component>(64);
        private static readonly List<ScrollRect> Srs = new List<ScrollRect>(8);

        /// <summary>
        /// Width kept for the quality slider's readout, passed to SliderRow in place of ValW. It is
        /// also used as the width of the small reset and test buttons.
        /// </summary>
        private const float QValW = 150f;
        /// <summary>
        /// Layout sizes in stage units, before the menu scale is applied. Several have a second
        /// use: ItemH is also a gap, Shift also a font and knob size, and Gap also a font size.
        /// </summary>
        private const float RowH = 40f, CtlW = 220f, ValW = 64f, BoxH = 32f, Gap = 16f;
        private const float ItemH = 28f, ListH = 240f;
        /// <summary>
        /// Left is the column's x offset and also a vertical margin in Layout's height clamp. ColW
        /// is the column width and also the minimum content height in the column layout.
        /// </summary>
        private const float Left = 120f, ColW = 320f, EntryH = 44f, EntryGap = 4f;
        private const float MarkX = -24f, Shift = 14f;
        private const float BodyX = 460f, HeadH = 64f, BodyMax = 560f;
        /// <summary>
        /// Fade also sets the title's height and the toggle label reserve. CardX is also the
        /// vertical step below the ornament, and CardY the gap above the hint and above the content
        /// inside the card.
        /// </summary>
        private const float CardX = 30f, CardY = 22f, Fade = 56f, CardGap = 36f;

        /// <summary>
        /// Copied into _center only when Build runs. Changing it affects only instances built
        /// afterwards; a copy already pooled keeps the layout it was built with.
        /// </summary>
        public static bool Centered;

        /// <summary>
        /// Instance IDs of components that are already styled. Scan skips any ID found here.
        /// HashSet.Add both tests and records, so one call claims a component.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();

        /// <summary>
        /// _pool is the prebuilt copy, _pooled says it is ready to hand out, and _holder is the
        /// inactive parent it waits under.
        /// </summary>
        private static GameObject _pool;
        private static bool _pooled;
        private static RectTransform _holder;
        /// <summary>
        /// Cache for the reflected close-state field of Menu and its parsed "SettingsOpen" value,
        /// filled on the first Open.
        /// </summary>
        private static FieldInfo _stateField;
        private static object _stateOpen;

        /// <summary>
        /// Builds the styled copy ahead of time so that opening settings only reparents an object
        /// that is already styled.
        /// </summary>
        public static void Warm(Menu menu)
        {
            // Returns without doing anything when a copy is already pooled, when the menu or its
            // prefab is gone, or when the menu already holds a live settings instance.
            if (_pooled || !menu || !menu.m_settingsPrefab || Inst(menu)) return;
            if (!_holder)
            {
                _holder = Ui.Stretch(menu.transform, "LanlaNia_SettingsPool", 0f);
                // The holder is inactive, so the instance made under it is inactive in the
                // hierarchy. Its LateUpdate does not run while it waits in the pool.
                _holder.gameObject.SetActive(false);
            }
            // worldPositionStays is false, so the copy keeps the prefab's local layout values
            // under the holder.
            var inst = Object.Instantiate(menu.m_settingsPrefab, _holder, false);
            inst.AddComponent<SettingsSkin>().Build();
            _pool = inst;
            _pooled = true;
        }

        /// <summary>
        /// Drops the static references without destroying anything. Open then returns false until
        /// Warm runs again, and the next Warm creates a new holder.
        /// </summary>
        public static void Forget()
        {
            _pooled = false;
            _pool = null;
            _holder = null;
        }

        /// <summary>
        /// Returns false when nothing is pooled, or when the pooled object has been destroyed (the
        /// Unity null check). In both cases _pooled is cleared so a later Warm can build again.
        /// </summary>
        public static bool Open(Menu menu)
        {
            var inst = _pool;
            if (!_pooled || !inst) { _pooled = false; return false; }
            // Both pool fields are cleared before the handover, so the same instance can't be
            // given out twice.
            _pooled = false;
            _pool = null;

            // The reflection lookup runs only on the first call. If the field is missing, the
            // instance is still handed over but no close state is written. Enum.Parse throws if
            // the enum has no "SettingsOpen" name.
            if (_stateField == null)
            {
                _stateField = AccessTools.Field(typeof(Menu), "m_closeMenuState");
                if (_stateField != null) _stateOpen = System.Enum.Parse(_stateField.FieldType, "SettingsOpen");
            }
            // Order matters here. The menu gets the instance and its state first, then the
            // instance is reparented under the live menu. Activated comes last: its LateUpdate
            // call looks up the parent Canvas to size the panel, and that needs the real parent.
            Inst(menu) = inst;
            if (_stateField != null) _stateField.SetValue(menu, _stateOpen);
            inst.transform.SetParent(menu.transform, false);
            inst.GetComponent<SettingsSkin>().Activated();
            return true;
        }

        /// <summary>
        /// Styles an object that is already live and shows it at once. It returns early if the
        /// object already has a SettingsSkin, so a second call doesn't build a second set of nodes.
        /// </summary>
        public static void Attach(GameObject go)
        {
            if (!go || go.GetComponent<SettingsSkin>()) return;
            var skin = go.AddComponent<SettingsSkin>();
            skin.Build();
            skin.Activated();
        }

        /// <summary>
        /// Shared sprites made once per process: the field box, the focused box, the dropdown list,
        /// the list item highlight and the scrollbar track and handle.
        /// </summary>
        private static Sprite _box, _boxFocus, _list, _item, _sbTrack, _sbHandle;

        /// <summary>
        /// _box acts as the "already built" flag for all six sprites. If it has been destroyed (the
        /// Unity null check), all of them are made again.
        /// </summary>
        private static void Sprites()
        {
            if (_box) return;
            _box = Skin.Sliced(64, Styles.Search.Scaled(2f), 0);
            _boxFocus = Skin.Sliced(64, new BoxStyle(7f, new Color(0f, 0f, 0f, 0.42f), Palette.Rgba(230, 199, 124, 0.7f), 1f).Scaled(2f), 0);
            _list = Skin.Sliced(48, new BoxStyle(8f, Palette.Rgba(26, 21, 17, 0.985f), Palette.Rgba(16, 12, 10, 0.985f), Palette.BrassLine32, 1f).Scaled(2f), 0);
            _item = Skin.Sliced(32, new BoxStyle(5f, Palette.Rgba(217, 183, 109, 0.16f), Palette.Clear, 0f).Scaled(2f), 0);
            _sbTrack = Skin.Sliced(8, new BoxStyle(2f, new Color(0f, 0f, 0f, 0.3f), Palette.Clear, 0f), 0);
            _sbHandle = Skin.Sliced(8, new BoxStyle(2f, Palette.Brass50, Palette.Clear, 0f), 0);
        }

        /// <summary>
        /// Per-instance records: _fits are buttons whose width follows their caption, _grows are
        /// rows whose height follows a note's visibility, _entries are the column buttons, and
        /// _secs are the graphics section headers.
        /// </summary>
        private readonly List<Fit> _fits = new List<Fit>(16);
        private readonly List<Grow> _grows = new List<Grow>(4);
        private readonly List<Entry> _entries = new List<Entry>(10);
        private readonly List<Sec> _secs = new List<Sec>(3);

        private RectTransform _root, _panel, _content, _col, _rule, _headRule, _bindRow, _gamepad, _qRow, _qGrid;
        private GridLayoutGroup _keysGl, _accessGl, _qGl;
        private CanvasGroup _panelCg, _contentCg;
        private TabHandler _tabs;
        private TextMeshProUGUI _title, _eyebrow, _hint, _head, _headSrc;
        private Entry _backEntry;
        private bool _center;
        private RectTransform _orn, _card, _tabRule;
        /// <summary>
        /// _cw is the content width chosen by Layout and used by Fill. _keysUsed is the fixed
        /// height above the key bindings. _wy is the wheel scroll target.
        /// </summary>
        private float _cw, _keysUsed, _wy;
        private string _lang, _backText;
        private ScrollRect _wsr;
        private Canvas _canvasC;
        private RectTransform _canvasRt;
        private Vector2 _canvas, _contentPos, _headPos;
        /// <summary>
        /// Each -1 is a "not yet known" marker. With _hier at -1 the first check always rescans,
        /// with _tab at -1 the first tab is read without animation, with _qCount at -1 the first
        /// QualityGrid always sets a height, and with _scale at -1 the next LateUpdate always lays
        /// out.
        /// </summary>
        private int _hier = -1, _tab = -1, _dir = 1, _qCount = -1;
        /// <summary>
        /// _clock starts at 1 so reveals count as finished until Activated resets it to 0. _tabT at
        /// 1 means no tab slide is running.
        /// </summary>
        private float _clock = 1f, _tabT = 1f, _scale = -1f;
        private bool _built;

        /// <summary>
        /// A button whose width follows its caption. Last keeps the string reference measured last
        /// time; LateUpdate measures again only when a different string object is assigned.
        /// </summary>
        private sealed class Fit
        {
            public RectTransform Rt; public TextMeshProUGUI L; public LayoutElement Le;
            public float Pad, Min; public string Last;
        }

        /// <summary>
        /// A note that can appear below a row. X's activeSelf decides whether Row is Extra tall or
        /// 0 tall. Last starts at -1 so the first frame always applies one of the two heights.
        /// </summary>
        private sealed class Grow
        {
            public RectTransform Row; public GameObject X; public float Extra;
            public int Last = -1;
        }

        /// <summary>
        /// Kind selects the localized header text in SecText: 0 is screen, 1 is quality, anything
        /// else is effects.
        /// </summary>
        private sealed class Sec
        {
            public TextMeshProUGUI T; public RectTransform Line; public int Kind;
        }

        /// <summary>
        /// One column button. W is the measured width in the centred layout. Slide runs from 0 to 1
        /// for hover or the current tab. Reveal is the last alpha written. Order is the entry's
        /// position in the stagger.
        /// </summary>
        private sealed class Entry
        {
            public RectTransform Rt, Mark;
            public float W;
            public Button B;
            public TextMeshProUGUI L;
            public Image MarkImg;
            public CanvasGroup G;
            public Color Color;
            public bool Hover, Tab;
            public float Slide, Reveal = -1f;
            public int Order;
        }

        private void Build()
        {
            // _built is set first so that Activated doesn't call Build a second time. The sprites
            // are made before any page is styled because Stepper, Select and Template use _box and
            // the list sprites.
            _built = true;
            _center = Centered;
            _root = (RectTransform)transform;
            _root.localScale = Vector3.one;
            Sprites();

            // The root's own Image becomes fully transparent but stays a raycast target, so it
            // still catches clicks that would otherwise reach what lies behind the screen.
            var dim = GetComponent<Image>();
            if (dim)
            {
                _seen.Add(dim.GetInstanceID());
                dim.sprite = null;
                dim.color = Palette.Clear;
                dim.raycastTarget = true;
            }

            // Without a "Panel" child, only the generic Scan below styles anything.
            _panel = transform.Find("Panel") as RectTransform;
            if (_panel)
            {
                // Frame must run before the pages are styled, because it finds TabContent and
                // stores it in _content.
                Frame();
                var content = _content;
                if (content)
                    for (int i = 0; i < content.childCount; i++)
                    {
                        // Each page is stretched to fill TabContent and then styled according to
                        // its name. Pages with other names get only the generic Scan.
                        var page = (RectTransform)content.GetChild(i);
                        Stretch(page);
                        switch (page.name)
                        {
                            case "Gameplay": case "Audio": case "RadialTab":
                                if (page.Find("List") is RectTransform list) ListPage(list);
                                break;
                            case "KeyboardMouse": KeysPage(page); break;
                            case "Accessibility": AccessPage(page); break;
                            case "Graphics": GraphicsPage(page); break;
                            case "Gamepad":
                                _gamepad = page;
                                // The gamepad page is pinned top-centre at 920 by BodyMax. Fill
                                // later scales it down to fit.
                                Pin(page, 0.5f, 1f, 0f, 0f, 920f, BodyMax);
                                break;
                        }
                    }
            }

            // Scan runs last, so the generic styles only reach components the page methods did not
            // mark. Saving the hierarchy count afterwards stops the next LateUpdate from scanning
            // again.
            Scan();
            _hier = transform.hierarchyCount;
        }

        /// <summary>
        /// Called each time the screen is shown. It builds if needed, scans again if children were
        /// added since the last scan, and sizes the quality grid.
        /// </summary>
        private void Activated()
        {
            if (!_built) Build();
            if (transform.hierarchyCount != _hier) { _hier = transform.hierarchyCount; Scan(); }
            QualityGrid();
            // Resetting _clock to 0 restarts the panel fade and the entry stagger. Setting _scale
            // to -1 forces a layout on the next pass even when the canvas size has not changed.
            _clock = 0f;
            _scale = -1f;
            if (_panelCg) _panelCg.alpha = 0f;
            for (int i = 0; i < _entries.Count; i++)
            {
                // Each Open is a fresh play of the stagger. Reveal is reset to -1 (not 0) so the
                // first Entries pass never compares equal and always writes the row's alpha.
                _entries[i].Reveal = -1f;
                _entries[i].Hover = false;
                _entries[i].Slide = 0f;
            }
            // With _tab at -1, Tabs treats the next active tab as the first one seen. It sets the
            // header without starting a slide.
            _tab = -1;
            // LateUpdate is called directly so the panel is sized and positioned before the first
            // rendered frame.
            LateUpdate();
        }

        // ------------------------------------------------------------------
        // Geometry

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly: stretched anchors, centred pivot and zero offsets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Anchors and pivot share one point, so (x, y) offsets the rect from that point of the
        /// parent. For example, ax 1, ay 0.5, x -18 puts the rect's right edge 18 left of the
        /// parent's right edge, centred vertically.
        /// </summary>
        private static void Pin(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        {
            var a = new Vector2(ax, ay);
            rt.anchorMin = a;
            rt.anchorMax = a;
            rt.pivot = a;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// A full-width strip h tall whose top sits `top` below the parent's top, inset by pad on
        /// both sides. For example, top 40 and h 40 give bottom and top offsets of -80 and -40.
        /// </summary>
        private static void Band(RectTransform rt, float top, float h, float pad)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(pad, -top - h);
            rt.offsetMax = new Vector2(-pad, -top);
        }

        /// <summary>
        /// Applies font, size, colour, letter spacing and case in one call. Callers that need a
        /// different auto-size floor set fontSizeMin after calling it.
        /// </summary>
        private static void Tx(TMP_Text t, TMP_FontAsset f, float size, Color c, float sp = 0f, bool upper = false)
        {
            if (t.font != f)
            {
                // When the font changes, the old font is passed to Fonts.Adopt before it is
                // replaced. The shared material is switched to the new font's material so the
                // glyph atlas matches the font.
                Fonts.Adopt(t.font);
                t.font = f;
                t.fontSharedMaterial = f.material;
            }
            // With autosizing on, the configured size is kept as the clamp ceiling.
            if (t.enableAutoSizing)
            {
                t.fontSizeMax = size;
                // The floor is the smaller of size and 9, so it never exceeds the ceiling. Size 13
                // gives 9 to 13, and size 8 gives 8 to 8.
                t.fontSizeMin = Mathf.Min(size, 9f);
            }
            t.fontSize = size;
            t.color = c;
            t.characterSpacing = sp;
            // The style is replaced as a whole, so 0 also clears bold and italic, not just
            // uppercase.
            t.fontStyle = upper ? FontStyles.UpperCase : 0;
        }

        private void Mark(Component c)
        {
            // Skips null or destroyed components, so callers can pass the result of GetComponent
            // straight in.
            if (c) _seen.Add(c.GetInstanceID());
        }

        private void MarkTree(Transform t)
        {
            // Records every component under t, inactive ones included, so Scan leaves the whole
            // subtree alone.
            t.GetComponentsInChildren(true, Cs);
            for (int i = 0; i < Cs.Count; i++) _seen.Add(Cs[i].GetInstanceID());
            Cs.Clear();
        }

        private void Frame()
        {
            // Hides the panel's own background and centres the panel. LateUpdate later sets its
            // size to the stage. Title, tab buttons, Ok and Back are moved into _col so they move
            // with the column.
            var bg = _panel.GetComponent<Image>();
            if (bg) { Mark(bg); bg.enabled = false; }

            _panel.anchorMax = _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;
            _panelCg = _panel.gameObject.GetComponent<CanvasGroup>() ?? _panel.gameObject.AddComponent<CanvasGroup>();

            // Left column: eyebrow, title, rule, tab buttons, then Ok/Back.
            _col = Ui.Node(_panel, "col");
            // Column starts Left units from the panel's left edge, is ColW wide and is vertically
            // centred. LayoutColumn later sets its real height.
            Pin(_col, 0f, 0.5f, Left, 0f, ColW, 600f);
            _eyebrow = Ui.Text(Ui.Node(_col, "eyebrow"), TextStyle.SemiBold(13f, Palette.Brass, 3f), TextAlignmentOptions.MidlineLeft);
            _eyebrow.fontStyle = FontStyles.UpperCase;

            if (_panel.Find("Title") is RectTransform t)
            {
                t.SetParent(_col, false);
                _title = t.GetComponent<TextMeshProUGUI>();
                if (_title)
                {
                    Mark(_title);
                    _title.enableAutoSizing = true;
                    Tx(_title, Fonts.Forum, 46f, Palette.Gold, 10f, true);
                    // Tx set the floor to 9; raising it to 28 lets the auto-sized title shrink
                    // only to 28.
                    _title.fontSizeMin = 28f;
                    _title.alignment = TextAlignmentOptions.MidlineLeft;
                    _title.textWrappingMode = TextWrappingModes.NoWrap;
                    _title.overflowMode = TextOverflowModes.Overflow;
                }
            }

            _rule = Ui.Node(_col, "rule");
            Ui.Img(_rule, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);

            if (_panel.Find("TabButtons") is RectTransform tabs)
            {
                tabs.SetParent(_col, false);
                Stretch(tabs);
                _tabs = tabs.GetComponent<TabHandler>();
                var lg = tabs.GetComponent<LayoutGroup>();
                // The tab group's layout is turned off so it can't overwrite the positions that
                // RowAt and LayoutColumn give each entry.
                if (lg) lg.enabled = false;
                // Each tab button becomes an entry whose Order is its tab index, so the reveal
                // stagger follows tab order.
                if (_tabs)
                    for (int i = 0; i < _tabs.m_tabs.Count; i++)
                        if (_tabs.m_tabs[i].m_button)
                            MakeEntry(_tabs.m_tabs[i].m_button, true, i, Palette.Parchment);
            }

            // n is taken after the tabs, so Ok and Back come after them in the stagger. With six
            // tabs, Ok is 6 and Back is 7. Back keeps n + 1 even when Ok is missing.
            int n = _entries.Count;
            if (_panel.Find("Ok") is Transform okT && okT.TryGetComponent(out Button ok))
            {
                okT.SetParent(_col, false);
                MakeEntry(ok, false, n, Palette.Parchment);
            }
            if (_panel.Find("Back") is Transform backT && backT.TryGetComponent(out Button back))
            {
                backT.SetParent(_col, false);
                // The Back entry is kept so LateUpdate can copy its label into the hint text.
                _backEntry = MakeEntry(back, false, n + 1, Palette.Linen);
            }

            // Key legend under the column.
            _hint = Ui.Text(Ui.Node(_col, "hint"), TextStyles.Legend, TextAlignmentOptions.MidlineLeft);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

            if (_panel.Find("HeaderLine") is Transform hl)
            {
                // Marked before hiding, so GenImage doesn't restyle the hidden line.
                Mark(hl.GetComponent<Image>());
                hl.gameObject.SetActive(false);
            }

            // _head shows the name of the active tab; Tabs copies the text from that tab's label.
            _head = Ui.Text(Ui.Node(_panel, "head"), TextStyle.Display(34f, Palette.Gold, 8f), TextAlignmentOptions.MidlineLeft);
            _headRule = Ui.Node(_panel, "headrule");
            Ui.Img(_headRule, Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);

            _content = _panel.Find("TabContent") as RectTransform;
            if (_content)
            {
                // Placeholder position and size; Layout pins the content again once the stage size
                // is known.
                Pin(_content, 0f, 1f, BodyX, 0f, 800f, 600f);
                var cimg = _content.GetComponent<Image>();
                if (cimg) { Mark(cimg); cimg.enabled = false; }
                // The content's CanvasGroup carries the fade used when switching tabs.
                _contentCg = _content.gameObject.GetComponent<CanvasGroup>() ?? _content.gameObject.AddComponent<CanvasGroup>();
            }

            if (_center)
            {
                // The centred layout has no left rule and no page header, so those nodes are
                // hidden. Tabs still writes to _head while it is hidden.
                _rule.gameObject.SetActive(false);
                _head.gameObject.SetActive(false);
                _headRule.gameObject.SetActive(false);

                // The ornament node comes back in _orn, which LayoutCenter places below the title.
                MainMenuView.Ornament(_col, out _orn);

                // Rule under the tab row, fading out to both ends.
                _tabRule = Ui.Node(_col, "tabrule");
                // Each half is anchored across its own half of the rule with zero width, so both
                // stretch when LayoutCenter sets the rule's width. The left gradient goes from
                // clear to brass and the right from brass to clear, brightest at the centre.
                var rl = Ui.Place(Ui.Node(_tabRule, "l"), 0.5f, 0.5f, 0f, 0f, 10f, 1f);
                var rr = Ui.Place(Ui.Node(_tabRule, "r"), 0.5f, 0.5f, 0f, 0f, 10f, 1f);
                rl.anchorMin = new Vector2(0f, 0.5f); rl.anchorMax = new Vector2(0.5f, 0.5f);
                rl.sizeDelta = new Vector2(0f, 1f);
                rr.anchorMin = new Vector2(0.5f, 0.5f); rr.anchorMax = new Vector2(1f, 0.5f);
                rr.sizeDelta = new Vector2(0f, 1f);
                Ui.Img(rl, Skin.HGradient(128, Palette.Clear, Palette.Brass55), Color.white).raycastTarget = false;
                Ui.Img(rr, Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white).raycastTarget = false;

                if (_content)
                {
                    _card = Ui.Node(_panel, "card");
                    // The card takes the content's sibling index, which moves the content one
                    // place later. The card is drawn first and so sits behind the content.
                    _card.SetSiblingIndex(_content.GetSiblingIndex());
                    var shade = Ui.Img(Ui.Stretch(_card, "shade", Fade), Skin.Soft(56, new Color(0f, 0f, 0f, 1f)), new Color(1f, 1f, 1f, 0.6f));
                    shade.type = Image.Type.Sliced;
                    shade.raycastTarget = false;
                }

                _eyebrow.alignment = TextAlignmentOptions.Midline;
                if (_title) _title.alignment = TextAlignmentOptions.Midline;
                _hint.alignment = TextAlignmentOptions.Midline;
                // Auto-sizing is switched off so every entry has the same fixed size: 22 for tabs
                // and 20 for Ok and Back. RowAt measures these fixed sizes.
                for (int i = 0; i < _entries.Count; i++)
                {
                    var el = _entries[i].L;
                    if (!el) continue;
                    el.enableAutoSizing = false;
                    el.fontSize = _entries[i].Tab ? 22f : 20f;
                    el.alignment = TextAlignmentOptions.Midline;
                    if (_entries[i].Tab)
                    {
                        // Tabs get an underline bar instead of the diamond marker.
                        var e = _entries[i];
                        // The tab marker becomes a bar centred 4 units above the slot's bottom,
                        // starting 0 wide and 2 tall. Entries widens it as Slide grows.
                        e.Color = Palette.Linen;
                        e.Mark.anchorMin = e.Mark.anchorMax = new Vector2(0.5f, 0f);
                        e.Mark.pivot = new Vector2(0.5f, 0.5f);
                        e.Mark.localRotation = Quaternion.identity;
                        e.Mark.anchoredPosition = new Vector2(0f, 4f);
                        e.Mark.sizeDelta = new Vector2(0f, 2f);
                    }
                }
            }
            else
            {
                // The column layout depends only on fixed sizes, so it is done once here. The
                // centred layout depends on the stage width, so Layout does it instead.
                LayoutColumn();
            }
        }

        private float RowAt(bool tabs, float y)
        {
            // Puts the active entries of one kind (tabs or the Ok/Back pair) in one centred row, y
            // units below the column top, ItemH apart. It returns the row's full width.
            float total = 0f;
            int k = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Entries that are inactive themselves are skipped in both passes, so they take no
                // space in the row.
                if (e.Tab != tabs || !e.Rt.gameObject.activeSelf) continue;
                // Width is the label's single-line preferred width (measured in a 2000 by 100
                // box), rounded up, plus 8. An entry with no label gets 80.
                e.W = e.L ? Mathf.Ceil(e.L.GetPreferredValues(e.L.text, 2000f, 100f).x) + 8f : 80f;
                total += e.W;
                k++;
            }
            float gap = ItemH;
            total += gap * Mathf.Max(0, k - 1);
            // Example: widths 108, 128 and 98 plus two gaps of 28 give 390, so left starts at
            // -195. The centres land at -141, 5 and 146, and the row ends at 195.
            float left = -total * 0.5f;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                if (e.Tab != tabs || !e.Rt.gameObject.activeSelf) continue;
                Pin(e.Rt, 0.5f, 1f, left + e.W * 0.5f, -y, e.W, EntryH);
                left += e.W + gap;
            }
            return total;
        }

        // Centred header stack: eyebrow, title, ornament, tab row. Returns its height.
        private float LayoutCenter(float width)
        {
            // y grows downward: eyebrow (23 step), title (60), ornament (CardX, 30), tab row
            // (EntryH, 44), plus 3, so the header is 160 tall.
            float y = 0f;

            Pin(_eyebrow.rectTransform, 0.5f, 1f, 0f, -y, width, 20f);
            y += 23f;

            if (_title)
                Pin(_title.rectTransform, 0.5f, 1f, 0f, -y, width, Fade);
            y += 60f;

            Pin(_orn, 0.5f, 1f, 0f, -y, 200f, 9f);
            y += CardX;

            RowAt(true, y);
            y += EntryH;
            // The tab rule sits 2 below the tab row. Its width uses _cw, so Layout must set _cw
            // before calling this method.
            if (_tabRule) Pin(_tabRule, 0.5f, 1f, 0f, -(y + 2f), Mathf.Min(width, _cw + 60f + Left), 1f);

            return y + 3f;
        }

        private Entry MakeEntry(Button b, bool tab, int order, Color color)
        {
            // Takes over a prefab button. The transition is switched off so the button's own tints
            // don't fight Entries' colour animation.
            var rt = (RectTransform)b.transform;
            var img = b.GetComponent<Image>();
            Mark(b);
            Mark(img);
            b.transition = Selectable.Transition.None;

            if (img)
            {
                // The background becomes clear but still receives raycasts, so hover and clicks
                // work over the whole slot.
                img.sprite = null;
                img.color = Palette.Clear;
                img.raycastTarget = true;
                img.enabled = true;
            }

            // The prefab's "Selected" child is hidden; selection is drawn by the marker.
            var sel = rt.Find("Selected");
            if (sel)
            {
                if (sel.GetComponent<Image>() is Image si) { Mark(si); si.enabled = false; }
                // Every text under "Selected" is marked and hidden too, including inactive ones.
                foreach (var st in sel.GetComponentsInChildren<TMP_Text>(true)) { Mark(st); st.enabled = false; }
            }

            var e = new Entry { Rt = rt, B = b, Tab = tab, Order = order, Color = color };
            var lab = rt.Find("Label");
            e.L = lab ? lab.GetComponent<TextMeshProUGUI>() : null;
            if (e.L)
            {
                Mark(e.L);
                Stretch(e.L.rectTransform);
                e.L.enableAutoSizing = true;
                Tx(e.L, Fonts.Forum, 24f, color, 6f, true);
                e.L.fontSizeMin = 14f;
                e.L.alignment = TextAlignmentOptions.MidlineLeft;
                e.L.textWrappingMode = TextWrappingModes.NoWrap;
                e.L.overflowMode = TextOverflowModes.Overflow;
                // The label doesn't take raycasts, so the slot's image under it gets the pointer
                // events.
                e.L.raycastTarget = false;
            }

            // The marker slides in from the left edge of the slot.
            e.Mark = Ui.Node(rt, "mark");
            // Diamond marker: an 8 by 8 square rotated 45 degrees, left of the slot. It starts
            // clear; Entries moves, fades and scales it.
            Pin(e.Mark, 0f, 0.5f, MarkX, 0f, 8f, 8f);
            e.Mark.pivot = new Vector2(0.5f, 0.5f);
            e.Mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
            e.MarkImg = Ui.Img(e.Mark, null, Palette.Clear);

            // Each entry gets its own CanvasGroup, which carries its staggered reveal alpha.
            e.G = rt.gameObject.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>();

            var hover = rt.gameObject.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>();
            // The handlers capture this entry, so pointer enter and exit set only its own Hover
            // flag.
            hover.m_onPointerEnter += _ => e.Hover = true;
            hover.m_onPointerExit += _ => e.Hover = false;

            _entries.Add(e);
            return e;
        }

        // Left rail for the non-centred layout.
        private void LayoutColumn()
        {
            // Vertical stack: eyebrow, title, rule, entries, hint. Example with five visible tabs
            // plus Ok and Back: 23 + 61 + 27 = 111, plus 5 × 48 = 351, plus 18 = 369, plus 2 × 48
            // = 465, plus CardY = 487, plus 18 = 505, which becomes the column height.
            float y = 0f;

            Pin(_eyebrow.rectTransform, 0f, 1f, 0f, -y, ColW, 20f);
            y += 23f;

            if (_title)
                Pin(_title.rectTransform, 0f, 1f, 0f, -y, ColW, Fade);
            y += 61f;

            Pin(_rule, 0f, 1f, 0f, -y, CtlW, 1f);
            y += 27f;

            bool first = true;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // The extra 18 is added before the first non-tab entry, even if that entry is
                // inactive.
                if (first && !e.Tab)
                {
                    first = false;
                    y += 18f; // gap between the tab set and the footer pair
                }
                // Only inactive tabs are skipped. An inactive Ok or Back still takes its slot.
                if (e.Tab && !e.Rt.gameObject.activeSelf) continue;
                Pin(e.Rt, 0f, 1f, 0f, -y, ColW, EntryH);
                y += EntryH + EntryGap;
            }

            y += CardY;
            Pin(_hint.rectTransform, 0f, 1f, 0f, -y, ColW, 18f);
            y += 18f;
            _col.sizeDelta = new Vector2(ColW, y);
        }

        // ------------------------------------------------------------------
        // Layout

        private void Layout(Vector2 stage)
        {
            // stage is the canvas size divided by the menu scale, so every number here is in
            // unscaled units.
            if (_center)
            {
                // Centred: _cw is clamped between 560 and 900. k, the body height, is what is left
                // after the header, the fixed gaps and the footer row, clamped between 280 and
                // 560.
                _cw = Mathf.Clamp(stage.x - 200f, BodyMax, 900f);
                float colH = LayoutCenter(stage.x);
                float k = Mathf.Clamp(stage.y - colH - 78f - EntryH - 48f - 80f, 280f, BodyMax);
                // top centres the whole stack. Example for 1920 by 1080 with a 160-tall header:
                // _cw is 900, k is 560, and (1080 - 898) / 2 gives a top of 91.
                float top = Mathf.Max(24f, (stage.y - colH - CardGap - k - EntryH - 20f - 78f) * 0.5f);

                Pin(_col, 0.5f, 1f, 0f, -top, stage.x, colH);
                // The card starts CardGap below the header. It is 60 wider than the content and
                // EntryH taller than it. In the example it is 960 by 604 at 287 below the top.
                if (_card)
                    Pin(_card, 0.5f, 1f, 0f, -(top + colH + CardGap), _cw + 60f, k + EntryH);
                if (_content)
                {
                    // Content starts CardY inside the card. In the example it is at 309.
                    // _contentPos stores this resting place for the tab slide.
                    Pin(_content, 0.5f, 1f, 0f, -(top + colH + CardGap + CardY), _cw, k);
                    _contentPos = _content.anchoredPosition;
                }
                // The footer row sits below the card, 20 further down, measured from the column
                // top because the entries are children of _col. In the example that is 820, with
                // the hint 54 below it.
                float fy = colH + CardGap + k + EntryH + 20f;
                RowAt(false, fy);
                Pin(_hint.rectTransform, 0.5f, 1f, 0f, -(fy + EntryH + 10f), stage.x, 18f);
                _headPos = _head.rectTransform.anchoredPosition;
                Fill(k);
                return;
            }

            // Column layout: content sits at BodyX. Its width is what remains after an 80 margin,
            // clamped between 560 and 860.
            float avail = stage.x - BodyX - 80f;
            _cw = Mathf.Clamp(avail, BodyMax, 860f);

            float left = BodyX;
            // Body height is the stage height less Left and the header, clamped between ColW and
            // BodyMax. At 1920 by 1080 this gives _cw 860, cH 560 and topGap 228, with content 292
            // below the top.
            float cH = Mathf.Clamp(stage.y - Left - HeadH, ColW, BodyMax);
            float topGap = Mathf.Max(24f, (stage.y - HeadH - cH) * 0.5f);

            // The header's resting position is saved for the tab slide. The header rule sits 46
            // below the header's top.
            Pin(_head.rectTransform, 0f, 1f, left, -topGap, _cw, RowH);
            _headPos = _head.rectTransform.anchoredPosition;
            Pin(_headRule, 0f, 1f, left, -(topGap + HeadH - 18f), 180f, 1f);

            if (_content)
            {
                Pin(_content, 0f, 1f, left, -(topGap + HeadH), _cw, cH);
                _contentPos = _content.anchoredPosition;
            }

            Fill(cH);
        }

        // Everything sized off the content width, once per change.
        private void Fill(float bodyH)
        {
            // The key grid's two columns share the width left after the 14 scrollbar inset and the
            // 28 spacing. At a width of 860 each cell is 409.
            if (_keysGl) _keysGl.cellSize = new Vector2((_cw - Shift - ItemH) * 0.5f, 36f);
            // Bindings get the body height less the fixed rows above them and 8. With 560 and 160
            // already used, that is 392.
            if (_bindRow) Row(_bindRow, bodyH - _keysUsed - 8f);

            // The accessibility grid and the quality grid take the content width. The quality grid
            // splits it into two cells after a 14 inset and a 24 gap.
            if (_accessGl) _accessGl.cellSize = new Vector2(_cw, RowH);
            if (_qGl) _qGl.cellSize = new Vector2((_cw - Shift - 24f) * 0.5f, RowH);

            // The gamepad page is a fixed 920px art page; scale it as a unit.
            if (_gamepad)
            {
                // Scale is the smallest of 1, _cw / 920 and bodyH / 560, so the page only shrinks.
                // A width of 860 gives about 0.935.
                float s = Mathf.Min(1f, Mathf.Min(_cw / 920f, bodyH / BodyMax));
                _gamepad.localScale = new Vector3(s, s, 1f);
            }
        }

        private void VList(RectTransform list)
        {
            // The layout group controls width but not height, so row heights come from each row's
            // LayoutElement, set through Row. A list with no such group is only stretched.
            Stretch(list);
            var l = list.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (!l) return;
            l.padding = new RectOffset(0, 0, 0, 0);
            l.spacing = 0f;
            l.childAlignment = TextAnchor.UpperLeft;
            l.childControlWidth = true;
            l.childForceExpandWidth = false;
            l.childControlHeight = false;
            l.childForceExpandHeight = false;
        }

        /// <summary>
        /// Sets one height on both the rect and its LayoutElement (min and preferred), creating the
        /// LayoutElement if needed. It returns the element so callers can add a preferred width.
        /// </summary>
        private static LayoutElement Row(RectTransform rt, float h, bool full = true)
        {
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            var le = rt.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
            // ignoreLayout is reset so a row excluded by the prefab takes part in the list again.
            // When `full` is false the row keeps its natural width instead of stretching.
            le.ignoreLayout = false;
            le.flexibleWidth = full ? 1f : 0f;
            le.minHeight = h;
            le.preferredHeight = h;
            return le;
        }

        // Left-aligned row label, leaving `right` pixels for the control.
        private void Label(TMP_Text l, float right, float size = 17f)
        {
            // The label fills the row except the right `right` units. For example, 236 leaves room
            // for a 220-wide control plus a 16 gap. Long labels end in an ellipsis instead of
            // wrapping.
            if (!l) return;
            Mark(l);
            var lt = l.rectTransform;
            lt.anchorMin = Vector2.zero;
            lt.anchorMax = Vector2.one;
            lt.pivot = new Vector2(0f, 0.5f);
            lt.offsetMin = Vector2.zero;
            lt.offsetMax = new Vector2(-right, 0f);
            lt.localScale = Vector3.one;
            l.enableAutoSizing = false;
            Tx(l, Fonts.Medium, size, Palette.Parchment);
            l.alignment = TextAlignmentOptions.MidlineLeft;
            l.textWrappingMode = TextWrappingModes.NoWrap;
            l.overflowMode = TextOverflowModes.Ellipsis;
        }

        private static TMP_Text Child(Transform t, string name)
        {
            // Returns null when the child is missing or has no text component.
            var c = t.Find(name);
            return c ? c.GetComponent<TMP_Text>() : null;
        }

        private void ToggleRow(Toggle tg, float reserve = 0f, float size = 17f)
        {
            // SwitchSkin receives _seen, so it can record what it styles. The label reserves Fade
            // (56) plus `reserve` for the switch.
            Mark(tg);
            SwitchSkin.Add(tg, _seen, true);
            Label(Child(tg.transform, "Label"), Fade + reserve, size);
        }

        private void SliderRow(Slider s, RectTransform value, float valW = ValW)
        {
            Mark(s);
            s.transition = Selectable.Transition.None;
            var root = s.transform;
            // Everything is right-aligned. The track ends valW + 12 in from the row's right edge.
            // With ValW 64 that is 76, so the 220-wide track runs from 296 to 76.
            float rX = -(valW + 12f);

            var bg = root.Find("Background") as RectTransform;
            if (bg)
            {
                Pin(bg, 1f, 0.5f, rX, 0f, CtlW, 8f);
                var bgImg = bg.GetComponent<Image>();
                if (bgImg) { Mark(bgImg); SliderBar.Crisp(bgImg, SliderBar.TrackSprite); bgImg.raycastTarget = true; }
            }
            // The fill area is pinned exactly like the track, so the fill lines up with the track.
            if (root.Find("Fill Area") is RectTransform fa) Pin(fa, 1f, 0.5f, rX, 0f, CtlW, 8f);

            var fill = s.fillRect ? s.fillRect : root.Find("Fill Area/Fill") as RectTransform;
            var fillImg = fill ? fill.GetComponent<Image>() : null;
            if (fillImg)
            {
                Mark(fillImg);
                // Sliced fill with a 2px inset inside the track.
                SliderBar.Crisp(fillImg, SliderBar.FillSprite);
                fillImg.raycastTarget = false;
                // The fill sits 2 units inside the track on every side.
                fill.offsetMin = new Vector2(2f, 2f);
                fill.offsetMax = new Vector2(-2f, -2f);
            }

            // The handle area is the track width less the 14-wide knob, moved 7 left. Its centre
            // (rX - 110) is the track's centre, so the knob's centre travels from one end of the
            // track to the other.
            if (root.Find("Handle Slide Area") is RectTransform slide) Pin(slide, 1f, 0.5f, rX - 7f, 0f, 206f, Shift);

            var hsa = s.handleRect ? s.handleRect : root.Find("Handle Slide Area/Handle") as RectTransform;
            var kimg = hsa ? hsa.GetComponent<Image>() : null;
            if (kimg)
            {
                Mark(kimg);
                kimg.sprite = SliderBar.KnobSprite;
                kimg.type = Image.Type.Simple;
                kimg.color = Color.white;
                kimg.preserveAspect = true;
                kimg.raycastTarget = true;
                hsa.anchorMin = new Vector2(hsa.anchorMin.x, 0.5f);
                hsa.anchorMax = new Vector2(hsa.anchorMax.x, 0.5f);
                hsa.pivot = new Vector2(0.5f, 0.5f);
                // The knob is a 14 by 14 sprite centred vertically, with its aspect kept.
                hsa.sizeDelta = new Vector2(Shift, Shift);
                hsa.anchoredPosition = Vector2.zero;
            }

            // Invisible hit area behind the track so the thin bar is easy to grab.
            var hit = Ui.Node(root, "hit");
            // Index 0 draws the hit area first, behind the track.
            hit.SetSiblingIndex(0);
            // Centred like the track (rX - 110) but 232 by 22, so it reaches 6 past each end and
            // is much taller than the 8-unit bar.
            Pin(hit, 1f, 0.5f, rX + 6f, 0f, 232f, 22f);
            Ui.Img(hit, null, Palette.Clear).raycastTarget = true;

            var label = Child(root, "Label");
            // The label reserves the track, the readout, the 12 between them and a 16 gap. With
            // ValW 64 that is 312.
            Label(label, CtlW + valW + 12f + Gap);
            if (label) label.raycastTarget = false;

            if (value)
            {
                // The readout sits at the row's right edge, valW wide and 24 tall.
                Pin(value, 1f, 0.5f, 0f, 0f, valW, 24f);
                var vt = value.GetComponent<TMP_Text>();
                if (vt) Value(vt);
            }
        }

        // Numeric readout beside the slider.
        private void Value(TMP_Text v)
        {
            // Fixed 14-unit SemiBold gold, right-aligned so the numbers line up against the row's
            // edge.
            Mark(v);
            v.enableAutoSizing = false;
            Tx(v, Fonts.SemiBold, Shift, Palette.Gold);
            v.alignment = TextAlignmentOptions.MidlineRight;
            v.textWrappingMode = TextWrappingModes.NoWrap;
            v.overflowMode = TextOverflowModes.Overflow;
            v.raycastTarget = false;
        }

        // Stepper control: value box between two chevron arrows.
        private void Stepper(RectTransform st)
        {
            // The box is 220 by 32 at the row's right edge.
            Pin(st, 1f, 0.5f, 0f, 0f, CtlW, BoxH);

            if (st.Find("Value") is RectTransform value)
            {
                Stretch(value);
                var img = value.GetComponent<Image>();
                if (img)
                {
                    Mark(img);
                    img.sprite = _box;
                    img.type = Image.Type.Sliced;
                    img.pixelsPerUnitMultiplier = 2f;
                    img.color = Color.white;
                }
                // Inset the value text so it stays clear of the arrows.
                var text = value.Find("Text");
                if (text && text.GetComponent<TMP_Text>() is TMP_Text v)
                {
                    Mark(v);
                    var vt = v.rectTransform;
                    Stretch(vt);
                    // A 30 inset on each side equals the 2 margin plus the 28-wide arrow, so the
                    // text starts exactly where each arrow ends.
                    vt.offsetMin = new Vector2(30f, 0f);
                    vt.offsetMax = new Vector2(-30f, 0f);
                    v.enableAutoSizing = false;
                    Tx(v, Fonts.Medium, 15f, Palette.Parchment);
                    v.alignment = TextAlignmentOptions.Midline;
                    v.textWrappingMode = TextWrappingModes.NoWrap;
                    v.overflowMode = TextOverflowModes.Ellipsis;
                }
            }
            // A missing side arrow is skipped by the null check in Arrow.
            Arrow(st.Find("Left") as RectTransform, false);
            Arrow(st.Find("Right") as RectTransform, true);
        }

        // Bare chevron arrow replacing the prefab's framed arrow button.
        private void Arrow(RectTransform rt, bool right)
        {
            if (!rt) return;
            // Arrow buttons are 28 by 28 squares, 2 in from their edge of the stepper. Their image
            // is clear but still receives clicks.
            var b = rt.GetComponent<Button>();
            var img = rt.GetComponent<Image>();
            Mark(b);
            Mark(img);
            Pin(rt, right ? 1f : 0f, 0.5f, right ? -2f : 2f, 0f, ItemH, ItemH);
            if (b) b.transition = Selectable.Transition.None;
            if (img)
            {
                img.sprite = null;
                img.color = Palette.Clear;
                img.raycastTarget = true;
            }
            // The prefab's arrow glyph texts are hidden and replaced by a chevron icon.
            foreach (var t in rt.GetComponentsInChildren<TMP_Text>(true))
            {
                Mark(t);
                t.enabled = false;
            }
            var art = Ui.Node(rt, "i");
            Pin(art, 0.5f, 0.5f, 0f, 0f, 12f, 12f);
            art.pivot = new Vector2(0.5f, 0.5f);
            // The icon points right; the left arrow uses it rotated 180 degrees.
            if (!right) art.localRotation = Quaternion.Euler(0f, 0f, 180f);
            var ar = Ui.Img(art, Icons.Get("chevr"), Palette.Ash);
            ar.preserveAspect = true;
            // A HoverTint is added on each call without checking for one, switching the chevron
            // between ash and gold.
            var hover = rt.gameObject.AddComponent<HoverTint>();
            hover.Target = ar;
            hover.Normal = Palette.Ash;
            hover.Hover = Palette.Gold;
        }

        // Dropdown: box sprite, caption, chevron and focus state. With `child` the box is drawn
        // on a separate node behind the dropdown.
        private void Select(TMP_Dropdown d, RectTransform box, bool child)
        {
            // Takes over a dropdown's look and makes the box the dropdown's target graphic.
            Mark(d);
            d.transition = Selectable.Transition.None;
            var img = d.GetComponent<Image>();
            Mark(img);

            Image target;
            if (child)
            {
                // When `child` is true, the dropdown's own image becomes clear but still receives
                // clicks, and a new box image on `box` does the drawing.
                if (img)
                {
                    img.sprite = null;
                    img.color = Palette.Clear;
                    img.raycastTarget = true;
                }
                target = Ui.Img(box, _box, Color.white);
            }
            else
            {
                // When `child` is false, the dropdown's own image, or a new one if it has none,
                // becomes the box.
                target = img ? img : Ui.Img(box, _box, Color.white);
                target.sprite = _box;
                target.color = Color.white;
                target.raycastTarget = true;
            }
            target.type = Image.Type.Sliced;
            target.pixelsPerUnitMultiplier = 2f;
            d.targetGraphic = target;

            var cap = d.captionText;
            if (cap)
            {
                Mark(cap);
                var ct = cap.rectTransform;
                if (child)
                {
                    // In a row the caption is 180 wide and ends 28 from the row's right edge,
                    // clear of the chevron. Otherwise it fills the box, inset 12 on the left and
                    // 28 on the right.
                    Pin(ct, 1f, 0.5f, -28f, 0f, 180f, BoxH);
                }
                else
                {
                    Stretch(ct);
                    ct.offsetMin = new Vector2(12f, 0f);
                    ct.offsetMax = new Vector2(-28f, 0f);
                }
                cap.enableAutoSizing = false;
                Tx(cap, Fonts.Medium, 15f, Palette.Parchment);
                cap.alignment = TextAlignmentOptions.MidlineLeft;
                cap.textWrappingMode = TextWrappingModes.NoWrap;
                cap.overflowMode = TextOverflowModes.Ellipsis;
                cap.raycastTarget = false;
            }

            // The prefab's own arrow is hidden; the chevron made below replaces it.
            var onArrow = d.transform.Find("Arrow");
            if (onArrow)
            {
                Mark(onArrow.GetComponent<Image>());
                onArrow.gameObject.SetActive(false);
            }

            var chev = Ui.Node(box, "chev");
            Pin(chev, 1f, 0.5f, -12f, 0f, 12f, 12f);
            chev.pivot = new Vector2(0.5f, 0.5f);
            // The chevron ends up 18 in from the box's right edge, centred vertically.
            chev.anchoredPosition = new Vector2(-18f, 0f);
            var cimg = Ui.Img(chev, Icons.Get("chev"), Palette.Ash);
            cimg.preserveAspect = true;

            // SelectState receives the box, chevron, icon and both sprites. It is added only when
            // missing.
            var st = d.gameObject.GetComponent<SelectState>() ?? d.gameObject.AddComponent<SelectState>();
            st.Box = target;
            st.Chev = chev;
            st.Icon = cimg;
            st.Normal = _box;
            st.Focus = _boxFocus;

            // The popup list is styled only when the dropdown has a template; `child` decides how
            // it is aligned.
            if (d.template) Template(d, child);
        }

        // Dropdown popup: fixed height list under the box, restyled items and scrollbar.
        private void Template(TMP_Dropdown d, bool right)
        {
            var t = d.template;
            if (right)
            {
                t.anchorMax = t.anchorMin = new Vector2(1f, 0f);
                t.pivot = new Vector2(1f, 1f);
                t.sizeDelta = new Vector2(CtlW, ListH);
                t.anchoredPosition = new Vector2(0f, (((RectTransform)d.transform).sizeDelta.y - BoxH) * 0.5f - 4f);
            }
            else
            {
                t.anchorMin = new Vector2(0f, 0f);
                t.anchorMax = new Vector2(1f, 0f);
                t.pivot = new Vector2(0.5f, 1f);
                t.sizeDelta = new Vector2(0f, ListH);
                t.anchoredPosition = new Vector2(0f, -4f);
            }

            var img = t.GetComponent<Image>();
            if (img)
            {
                img.sprite = _list;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 2f;
                img.color = Color.white;
            }

            var sr = t.GetComponent<ScrollRect>();
            if (sr)
            {
                // Zero sensitivity turns off the ScrollRect's own wheel handling; Wheel scrolls
                // this list instead, in 84-unit steps.
                sr.scrollSensitivity = 0f;
                sr.movementType = ScrollRect.MovementType.Clamped;
                sr.inertia = false;
                sr.horizontal = false;
            }

            var viewport = t.Find("Viewport") as RectTransform;
            if (viewport)
            {
                viewport.anchorMin = Vector2.zero;
                viewport.anchorMax = Vector2.one;
                viewport.pivot = new Vector2(0f, 1f);
                // The viewport is inset 3 on the left and 9 on the right, leaving room for the
                // 4-wide scrollbar that sits 4 to 8 in from the right edge.
                viewport.offsetMin = new Vector2(3f, 0f);
                viewport.offsetMax = new Vector2(-9f, 0f);
                var content = viewport.Find("Content") as RectTransform;
                if (content)
                {
                    // Content height is set to a single item's height; the item template is then
                    // styled.
                    content.sizeDelta = new Vector2(content.sizeDelta.x, ItemH);
                    if (content.Find("Item") is RectTransform item) Item(item);
                }
            }

            var bar = t.Find("Scrollbar") as RectTransform;
            if (bar)
            {
                bar.anchorMin = new Vector2(1f, 0f);
                bar.anchorMax = new Vector2(1f, 1f);
                bar.pivot = new Vector2(1f, 0.5f);
                bar.offsetMin = new Vector2(-8f, 6f);
                bar.offsetMax = new Vector2(-4f, -6f);
                Bar(bar.GetComponent<Scrollbar>());
            }

            // SkinMark makes Marked true for everything inside the popup, and MarkTree records it
            // all. Scan therefore leaves the list alone.
            if (!t.GetComponent<SkinMark>()) t.gameObject.AddComponent<SkinMark>();
            if (!t.GetComponent<DropAnim>()) t.gameObject.AddComponent<DropAnim>();
            MarkTree(t);
        }

        private void Item(RectTransform item)
        {
            // Each option row is ItemH (28) tall. Its background is inset 1 unit.
            item.sizeDelta = new Vector2(item.sizeDelta.x, ItemH);
            var toggle = item.GetComponent<Toggle>();

            Image bgImg = null;
            if (item.Find("Item Background") is RectTransform bg)
            {
                Stretch(bg);
                bg.offsetMin = new Vector2(1f, 1f);
                bg.offsetMax = new Vector2(-1f, -1f);
                bgImg = bg.GetComponent<Image>();
                if (bgImg)
                {
                    bgImg.sprite = _item;
                    bgImg.type = Image.Type.Sliced;
                    bgImg.pixelsPerUnitMultiplier = 2f;
                    bgImg.color = Color.white;
                    bgImg.raycastTarget = true;
                }
            }

            // The checkmark is 12 by 12, 10 in from the right. The label is inset 12 on the left
            // and 30 on the right so it clears the checkmark.
            if (item.Find("Item Checkmark") is RectTransform check)
            {
                Pin(check, 1f, 0.5f, -10f, 0f, 12f, 12f);
                var ci = check.GetComponent<Image>();
                if (ci)
                {
                    ci.sprite = Icons.Get("check");
                    ci.type = Image.Type.Simple;
                    ci.preserveAspect = true;
                    ci.color = Palette.Gold;
                    ci.raycastTarget = false;
                }
            }

            var labT = item.Find("Item Label");
            var lab = labT ? labT.GetComponent<TMP_Text>() : null;
            if (lab)
            {
                var lt = lab.rectTransform;
                Stretch(lt);
                lt.offsetMin = new Vector2(12f, 0f);
                lt.offsetMax = new Vector2(-30f, 0f);
                lab.enableAutoSizing = false;
                Tx(lab, Fonts.Medium, 15f, Palette.Parchment);
                lab.alignment = TextAlignmentOptions.MidlineLeft;
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                lab.overflowMode = TextOverflowModes.Ellipsis;
                lab.raycastTarget = false;
            }

            if (toggle)
            {
                // The background tints clear when idle and white when highlighted, pressed or
                // selected. The item sprite therefore shows only on those states, fading over 0.08
                // s; disabled items stay clear.
                toggle.transition = Selectable.Transition.ColorTint;
                if (bgImg) toggle.targetGraphic = bgImg;
                var cb = toggle.colors;
                cb.normalColor = Palette.Clear;
                cb.highlightedColor = Color.white;
                cb.pressedColor = Color.white;
                cb.selectedColor = Color.white;
                cb.disabledColor = Palette.Clear;
                cb.colorMultiplier = 1f;
                cb.fadeDuration = 0.08f;
                toggle.colors = cb;
            }

            // ItemSkin is added once per template item.
            if (!item.GetComponent<ItemSkin>()) item.gameObject.AddComponent<ItemSkin>();
        }

        private void Bar(Scrollbar sb)
        {
            // Zeroing the sliding-area and handle offsets lets the handle span the full track
            // length.
            if (!sb) return;
            Mark(sb);
            sb.transition = Selectable.Transition.None;
            var track = sb.GetComponent<Image>();
            if (track)
            {
                Mark(track);
                track.sprite = _sbTrack;
                track.type = Image.Type.Sliced;
                track.color = Color.white;
            }
            if (sb.transform.Find("Sliding Area") is RectTransform area)
            {
                area.offsetMin = Vector2.zero;
                area.offsetMax = Vector2.zero;
            }
            var handle = sb.handleRect;
            if (handle)
            {
                handle.offsetMin = Vector2.zero;
                handle.offsetMax = Vector2.zero;
                var hi = handle.GetComponent<Image>();
                if (hi)
                {
                    Mark(hi);
                    hi.sprite = _sbHandle;
                    hi.type = Image.Type.Sliced;
                    hi.color = Color.white;
                }
            }
        }

        private void SideBar(Scrollbar sb, Transform parent)
        {
            // Moves the bar into `parent` when given and different. It is placed against the right
            // edge, full height less 4 at top and bottom, and 4 wide.
            if (!sb) return;
            var rt = (RectTransform)sb.transform;
            if (parent && rt.parent != parent) rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.offsetMin = new Vector2(-4f, 4f);
            rt.offsetMax = new Vector2(0f, -4f);
            Bar(sb);
        }

        private void SmallButton(RectTransform rt, float h, int kind, float pad)
        {
            var b = rt.GetComponent<Button>();
            var img = rt.GetComponent<Image>();
            Mark(b);
            Mark(img);
            // Width is at least 60, and the height is set to h. ButtonSkin.Add draws the button
            // according to `kind`.
            rt.sizeDelta = new Vector2(Mathf.Max(rt.sizeDelta.x, 60f), h);
            if (b) ButtonSkin.Add(b, img, kind);

            var labT = rt.Find("Label");
            var lab = labT ? labT.GetComponent<TMP_Text>() : null;
            if (!lab) return;
            Mark(lab);
            Stretch(lab.rectTransform);
            lab.enableAutoSizing = false;
            // Kind 3 uses a plain 13-unit SemiBold label. Other kinds use uppercase Forum with
            // spacing 3; kind 0 is ink-coloured and the rest parchment.
            if (kind == 3)
                Tx(lab, Fonts.SemiBold, 13f, Palette.Parchment, 0.4f);
            else
                Tx(lab, Fonts.Forum, 13f, kind == 0 ? Palette.Ink : Palette.Parchment, 3f, true);
            lab.alignment = TextAlignmentOptions.Midline;
            lab.textWrappingMode = TextWrappingModes.NoWrap;
            lab.overflowMode = TextOverflowModes.Overflow;
            lab.raycastTarget = false;

            // The button's width follows its caption.
            if (lab is TextMeshProUGUI ugui)
                _fits.Add(new Fit { Rt = rt, L = ugui, Le = rt.GetComponent<LayoutElement>(), Pad = pad, Min = 60f });
        }

        // ------------------------------------------------------------------
        // Pages

        private void ListPage(RectTransform list)
        {
            // Rows are tested in order: toggle, slider, dropdown, button, stepper child, then the
            // row's name. The first match decides the styling.
            VList(list);
            // grown counts only the notes added by this call, so the spacer loop below handles
            // this page's notes and not those of earlier pages.
            int grown = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                var row = (RectTransform)list.GetChild(i);
                if (row.TryGetComponent(out Toggle tg))
                {
                    Row(row, RowH);
                    ToggleRow(tg);
                }
                else if (row.TryGetComponent(out Slider sl))
                {
                    Row(row, RowH);
                    SliderRow(sl, row.Find("Value") as RectTransform);
                    var warn = Child(row, "CloudStorageWarning");
                    if (warn)
                    {
                        Mark(warn);
                        // The warning sits below the row, from 30 below its bottom edge to 2 above
                        // it. When visible, its spacer is 34 tall.
                        var wt = warn.rectTransform;
                        wt.anchorMin = new Vector2(0f, 0f);
                        wt.anchorMax = new Vector2(1f, 0f);
                        wt.pivot = new Vector2(0.5f, 1f);
                        wt.offsetMin = new Vector2(0f, -30f);
                        wt.offsetMax = new Vector2(0f, 2f);
                        warn.enableAutoSizing = false;
                        Tx(warn, Fonts.Regular, 12f, Palette.Ash);
                        warn.alignment = TextAlignmentOptions.TopLeft;
                        warn.textWrappingMode = TextWrappingModes.Normal;
                        warn.raycastTarget = false;
                        _grows.Add(new Grow { Row = row, X = warn.gameObject, Extra = 34f });
                        grown++;
                    }
                }
                else if (row.TryGetComponent(out TMP_Dropdown dd))
                {
                    Row(row, RowH);
                    // The box node is created at index 0, behind the row's other children, and
                    // pinned 220 by 32 at the right edge.
                    var box = Ui.Node(row, "box");
                    box.SetSiblingIndex(0);
                    Pin(box, 1f, 0.5f, 0f, 0f, CtlW, BoxH);
                    Select(dd, box, true);
                    var texts = row.GetComponentsInChildren<TMP_Text>(true);
                    for (int k = 0; k < texts.Length; k++)
                    {
                        // Only texts directly under the row, other than the caption, are treated
                        // as row labels.
                        if (texts[k] != dd.captionText && texts[k].transform.parent == row)
                        {
                            Label(texts[k], 236f);
                            texts[k].raycastTarget = false;
                        }
                    }
                }
                else if (row.TryGetComponent<Button>(out _))
                {
                    // The button row doesn't stretch. Its starting preferred width of 140 is
                    // replaced once LateUpdate measures the caption, because the Fit uses this
                    // same LayoutElement.
                    Row(row, BoxH, false).preferredWidth = 140f;
                    SmallButton(row, BoxH, 4, 48f);
                }
                else if (row.Find("Stepper") is RectTransform stepper)
                {
                    Row(row, RowH);
                    Stepper(stepper);
                    Label(Child(row, "Label"), 236f);
                    var note = Child(row, "CommunityTranslation");
                    if (note)
                    {
                        Mark(note);
                        var nt = note.rectTransform;
                        nt.anchorMin = new Vector2(0f, 0f);
                        nt.anchorMax = new Vector2(1f, 0f);
                        nt.pivot = new Vector2(0.5f, 1f);
                        // The note hangs 16 below the row's bottom edge, right-aligned. Its spacer
                        // is 18 tall when the note is visible.
                        nt.offsetMin = new Vector2(0f, -16f);
                        nt.offsetMax = new Vector2(0f, 2f);
                        note.enableAutoSizing = false;
                        Tx(note, Fonts.Regular, 12f, Palette.Ash);
                        note.alignment = TextAlignmentOptions.TopRight;
                        note.raycastTarget = false;
                        _grows.Add(new Grow { Row = row, X = note.gameObject, Extra = 18f });
                        grown++;
                    }
                }
                else
                {
                    switch (row.name)
                    {
                        case "Tutorial":
                            // An empty Tutorial row is collapsed to 0 height.
                            if (row.childCount == 0) { Row(row, 0f); break; }
                            Row(row, RowH);
                            var toggle = row.GetComponentInChildren<Toggle>(true);
                            var reset = row.Find("Reset") as RectTransform;
                            if (toggle)
                            {
                                Stretch((RectTransform)toggle.transform);
                                // With a reset button, the toggle label keeps another 240 free.
                                // The button is pinned 54 in from the right, 150 by 28, and its
                                // width then follows its caption.
                                ToggleRow(toggle, reset ? 240f : 0f);
                            }
                            if (reset)
                            {
                                Pin(reset, 1f, 0.5f, -54f, 0f, QValW, ItemH);
                                SmallButton(reset, ItemH, 3, ItemH);
                            }
                            break;
                        case "BottomButtons":
                            // The button strip is 52 tall with 14 of top padding. Buttons keep
                            // their own size, and each width follows its caption plus 44.
                            Row(row, 52f);
                            var group = row.GetComponent<HorizontalOrVerticalLayoutGroup>();
                            if (group)
                            {
                                group.padding = new RectOffset(0, 0, 14, 0);
                                group.spacing = 10f;
                                group.childAlignment = TextAnchor.UpperLeft;
                                group.childControlWidth = false;
                                group.childControlHeight = false;
                                group.childForceExpandWidth = false;
                                group.childForceExpandHeight = false;
                            }
                            for (int k = 0; k < row.childCount; k++)
                            {
                                var btn = (RectTransform)row.GetChild(k);
                                if (btn.GetComponent<Button>()) SmallButton(btn, BoxH, 4, EntryH);
                            }
                            break;
                        case "Space":
                            Row(row, 8f);
                            break;
                        default:
                            if (row.childCount == 0) Row(row, 0f);
                            break;
                    }
                }
            }

            // Notes below a row grow a spacer placed right after it.
            for (int i = _grows.Count - grown; i < _grows.Count; i++)
            {
                var g = _grows[i];
                var gap = Ui.Node(list, "gap");
                // The spacer goes right after its row. g.Row then points to the spacer, so
                // LateUpdate changes the spacer's height and the control row keeps its own.
                gap.SetSiblingIndex(g.Row.GetSiblingIndex() + 1);
                Row(gap, 0f);
                g.Row = gap;
            }
        }

        private void KeysPage(RectTransform page)
        {
            var list = page.Find("List") as RectTransform;
            if (!list) return;
            VList(list);
            // used adds up the fixed heights above the bindings (40 for sensitivity, 120 for
            // settings). Fill gives the bindings what is left of the body height.
            float used = 0f;

            if (list.Find("MouseSensitivity") is RectTransform sens && sens.TryGetComponent(out Slider sl))
            {
                Row(sens, RowH);
                SliderRow(sl, sens.Find("Value") as RectTransform);
                used += RowH;
            }

            if (list.Find("Settings") is RectTransform settings)
            {
                Row(settings, 120f);
                used += 120f;
                float y = 0f;
                for (int i = 0; i < settings.childCount; i++)
                {
                    var child = (RectTransform)settings.GetChild(i);
                    if (child.TryGetComponent(out Toggle tg))
                    {
                        // Toggles are stacked top-down in 40-tall bands inside the settings block.
                        // Children that are not toggles are not moved.
                        Band(child, y, RowH, 0f);
                        ToggleRow(tg);
                        y += RowH;
                    }
                }
                if (settings.Find("ResetControls") is RectTransform reset)
                {
                    // The reset button is pinned to the settings block's top-right corner, 86
                    // down.
                    Pin(reset, 1f, 1f, 0f, -86f, QValW, ItemH);
                    SmallButton(reset, ItemH, 3, ItemH);
                }
            }

            var binds = list.Find("Bindings") as RectTransform;
            if (!binds) return;
            _bindRow = binds;
            _keysUsed = used;
            // The height of 300 is a placeholder; Fill sets the real one.
            Row(binds, 300f);

            var sr = binds.GetComponent<ScrollRect>();
            var viewport = binds.Find("Viewport") as RectTransform;
            if (!viewport) return;
            Stretch(viewport);
            viewport.pivot = new Vector2(0f, 1f);
            // The viewport leaves 14 on the right for the scrollbar. The scrollbar is moved up to
            // the bindings row so the viewport's mask doesn't clip it.
            viewport.offsetMax = new Vector2(-14f, 0f);

            var sbT = viewport.Find("Scrollbar");
            var sb = sbT ? sbT.GetComponent<Scrollbar>() : null;
            SideBar(sb, binds);

            var grid = viewport.Find("Grid") as RectTransform;
            if (!grid) return;
            // The grid stretches across the top of the viewport. Its height comes from the
            // ContentSizeFitter below, which is what the scroll range is measured against.
            grid.anchorMin = new Vector2(0f, 1f);
            grid.anchorMax = new Vector2(1f, 1f);
            grid.pivot = new Vector2(0.5f, 1f);
            grid.sizeDelta = new Vector2(0f, grid.sizeDelta.y);
            grid.anchoredPosition = Vector2.zero;

            var gimg = grid.GetComponent<Image>();
            if (gimg)
            {
                Mark(gimg);
                gimg.sprite = null;
                gimg.color = Palette.Clear;
            }

            var gl = grid.GetComponent<GridLayoutGroup>();
            if (gl)
            {
                gl.padding = new RectOffset(0, 0, 0, 0);
                _keysGl = gl;
                // Two fixed columns 28 apart. The cell width of 300 is a placeholder that Fill
                // replaces.
                gl.cellSize = new Vector2(300f, 36f);
                gl.spacing = new Vector2(ItemH, 0f);
                gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gl.constraintCount = 2;
                gl.childAlignment = TextAnchor.UpperLeft;
            }

            var fit = grid.GetComponent<ContentSizeFitter>() ?? grid.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (sr)
            {
                sr.horizontal = false;
                sr.vertical = true;
                sr.movementType = ScrollRect.MovementType.Clamped;
                // Zero sensitivity turns off native wheel scrolling here, as elsewhere; Wheel
                // provides it.
                sr.scrollSensitivity = 0f;
                sr.content = grid;
                sr.viewport = viewport;
                sr.horizontalScrollbar = null;
                if (sb) sr.verticalScrollbar = sb;
            }

            for (int i = 0; i < grid.childCount; i++)
            {
                var cell = grid.GetChild(i);
                if (cell.Find("Button") is RectTransform btn)
                {
                    // The key button is 124 by 28 at the cell's right edge. Its caption auto-sizes
                    // from 9 to 13 inside a 6-unit inset.
                    Pin(btn, 1f, 0.5f, 0f, 0f, 124f, ItemH);
                    var b = btn.GetComponent<Button>();
                    var bimg = btn.GetComponent<Image>();
                    Mark(b);
                    Mark(bimg);
                    if (b) ButtonSkin.Add(b, bimg, 3);
                    var key = Child(btn, "Label");
                    if (key)
                    {
                        Mark(key);
                        Stretch(key.rectTransform);
                        key.rectTransform.offsetMin = new Vector2(6f, 0f);
                        key.rectTransform.offsetMax = new Vector2(-6f, 0f);
                        key.enableAutoSizing = true;
                        key.fontSizeMin = 9f;
                        Tx(key, Fonts.SemiBold, 13f, Palette.Parchment, 0.4f);
                        key.alignment = TextAlignmentOptions.Midline;
                        key.raycastTarget = false;
                    }
                }
                // The action label reserves 136: the 124-wide button plus 12.
                Label(Child(cell, "Label"), 136f, 15f);
            }
        }

        private void AccessPage(RectTransform page)
        {
            var list = page.Find("List") as RectTransform;
            if (!list) return;
            Stretch(list);

            var gl = list.GetComponent<GridLayoutGroup>();
            if (gl)
            {
                gl.padding = new RectOffset(0, 0, 0, 0);
                _accessGl = gl;
                // One column of full-width cells. The width of 700 is a placeholder that Fill
                // replaces with _cw.
                gl.cellSize = new Vector2(700f, RowH);
                gl.spacing = Vector2.zero;
                gl.startAxis = GridLayoutGroup.Axis.Horizontal;
                gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gl.constraintCount = 1;
                gl.childAlignment = TextAnchor.UpperLeft;
            }

            for (int i = 0; i < list.childCount; i++)
            {
                var row = (RectTransform)list.GetChild(i);
                // Spacer rows are hidden, and their image is marked so Scan skips it.
                if (row.name.StartsWith("Spacer"))
                {
                    Mark(row.GetComponent<Image>());
                    row.gameObject.SetActive(false);
                }
                else if (row.TryGetComponent(out Toggle tg))
                {
                    ToggleRow(tg);
                }
                else if (row.TryGetComponent(out Slider sl))
                {
                    SliderRow(sl, row.Find("Value") as RectTransform);
                }
            }
        }

        private void GraphicsPage(RectTransform page)
        {
            var settings = page.Find("SettingsList") as RectTransform;
            if (!settings) return;
            Stretch(settings);
            // The list leaves 14 on the right for the page scrollbar, which stays under its
            // current parent.
            settings.offsetMax = new Vector2(-14f, 0f);

            var simg = settings.GetComponent<Image>();
            if (simg)
            {
                Mark(simg);
                simg.sprite = null;
                simg.color = Palette.Clear;
                simg.raycastTarget = true;
            }

            var sr = settings.GetComponent<ScrollRect>();
            var sbT = page.Find("Scrollbar");
            var sb = sbT ? sbT.GetComponent<Scrollbar>() : null;
            SideBar(sb, null);
            if (sr)
            {
                sr.horizontal = false;
                sr.movementType = ScrollRect.MovementType.Clamped;
                sr.scrollSensitivity = 0f;
            }

            var viewport = settings.Find("Viewport") as RectTransform;
            if (!viewport) return;
            Stretch(viewport);
            // The viewport's image is only marked, so Scan leaves it unchanged.
            Mark(viewport.GetComponent<Image>());

            var content = viewport.Find("Content") as RectTransform;
            if (!content) return;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Content stretches across the top; its height follows the rows through the
            // ContentSizeFitter.
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);

            var lg = content.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (lg)
            {
                lg.padding = new RectOffset(0, 0, 0, 8);
                lg.spacing = 0f;
                lg.childAlignment = TextAnchor.UpperLeft;
                lg.childControlWidth = true;
                lg.childForceExpandWidth = false;
                lg.childControlHeight = false;
                lg.childForceExpandHeight = false;
            }

            var fit = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            for (int i = 0; i < content.childCount; i++)
            {
                var row = (RectTransform)content.GetChild(i);
                // Instantiated rows carry a "(Clone)" suffix, 7 characters, which is removed so
                // they match the names below. Unknown names are left for Scan.
                string key = row.name.EndsWith("(Clone)") ? row.name.Substring(0, row.name.Length - 7) : row.name;
                switch (key)
                {
                    case "Resolution": ResRow(row); break;
                    case "Upscaled 3D resolutions": UpRow(row); break;
                    case "FPSLimit":
                        Row(row, RowH);
                        if (row.TryGetComponent(out Slider fps)) SliderRow(fps, row.Find("Value") as RectTransform);
                        break;
                    case "VSync":
                        Row(row, RowH);
                        if (row.TryGetComponent(out Toggle vsync)) ToggleRow(vsync);
                        break;
                    case "Space": Row(row, 8f); break;
                    case "GraphicsMode": ModeRow(row); break;
                    case "QualitySlider": QualityRow(row); break;
                    case "QualityToggles": QualityToggles(row); break;
                }
            }

            // The headers are added after the rows are styled, before the first row of each group.
            // A header whose row is missing is skipped.
            Section(content, "Resolution", 0);
            Section(content, "GraphicsMode", 1);
            Section(content, "QualityToggles", 2);
            SecText();
        }

        // Section header inserted before the named row.
        private void Section(RectTransform list, string before, int kind)
        {
            // The header row is inserted at the anchor's index, pushing the anchor down, and is 40
            // tall.
            var anchor = list.Find(before);
            if (!anchor) return;
            var sec = Ui.Node(list, "sec" + kind.ToString());
            sec.SetSiblingIndex(anchor.GetSiblingIndex());
            Row(sec, RowH);

            var t = Ui.Text(Ui.Stretch(sec, "t", 0f), TextStyle.SemiBold(13f, Palette.Brass, 3f), TextAlignmentOptions.MidlineLeft);
            t.rectTransform.offsetMin = new Vector2(0f, 4f);
            // The text is inset 4 from the bottom and 6 from the top. The line's position along
            // the bottom waits for SecText, which knows the text width.
            t.rectTransform.offsetMax = new Vector2(0f, -6f);
            t.fontStyle = FontStyles.UpperCase;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = false;

            var line = Ui.Node(sec, "line");
            line.anchorMin = new Vector2(0f, 0f);
            line.anchorMax = new Vector2(1f, 0f);
            line.pivot = new Vector2(0f, 0.5f);
            Ui.Img(line, Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white).raycastTarget = false;

            // MarkTree stops Scan from restyling the header's own text and line.
            MarkTree(sec);
            _secs.Add(new Sec { T = t, Line = line, Kind = kind });
        }

        private void SecText()
        {
            for (int i = 0; i < _secs.Count; i++)
            {
                var sec = _secs[i];
                string text = sec.Kind == 0 ? Loc.SetSecScreen : sec.Kind == 1 ? Loc.SetSecQuality : Loc.SetSecEffects;
                sec.T.text = text;
                // The uppercase string is measured because the text is drawn uppercase. A width of
                // 120 starts the line at 134 (plus Shift).
                float w = Mathf.Ceil(Ui.Measure(sec.T, text.ToUpperInvariant()).x);
                sec.Line.offsetMin = new Vector2(w + Shift, 21.5f);
                // A 1-unit line between 21.5 and 22.5 above the row's bottom, running to the right
                // edge.
                sec.Line.offsetMax = new Vector2(0f, 22.5f);
            }
        }

        private void ResRow(RectTransform row)
        {
            // Right to left: the fullscreen switch (0 to 160), the dropdown (176 to 376) and the
            // test button (386 to 476). The label reserves 492, which is 476 plus a 16 gap.
            Row(row, RowH);
            var anchor = row.Find("Anchor") as RectTransform;
            if (!anchor) return;
            Stretch(anchor);

            var back = anchor.Find("Background");
            if (back)
            {
                var bimg = back.GetComponent<Image>();
                Mark(bimg);
                if (bimg) bimg.enabled = false;
            }

            if (anchor.Find("Resolutions") is RectTransform resolutions)
            {
                Stretch(resolutions);
                if (resolutions.Find("Resolution") is RectTransform res && res.TryGetComponent(out TMP_Dropdown dd))
                {
                    Pin(res, 1f, 0.5f, -176f, 0f, 200f, BoxH);
                    Select(dd, res, false);
                }
                Label(Child(resolutions, "Label"), 492f);
            }

            if (anchor.Find("Fullscreen") is RectTransform full && full.TryGetComponent(out Toggle tg))
            {
                Pin(full, 1f, 0.5f, 0f, 0f, 160f, RowH);
                Mark(tg);
                SwitchSkin.Add(tg, _seen, true);
                var lab = Child(full, "Label");
                if (lab)
                {
                    // The fullscreen label keeps 50 for its switch and is right-aligned against
                    // it.
                    Label(lab, 50f, 15f);
                    lab.alignment = TextAlignmentOptions.MidlineRight;
                    lab.color = Palette.Linen;
                }
            }

            if (anchor.Find("Test") is RectTransform test)
            {
                Pin(test, 1f, 0.5f, -386f, 0f, 90f, ItemH);
                SmallButton(test, ItemH, 3, ItemH);
            }
        }

        private void UpRow(RectTransform row)
        {
            // An 80-tall row. Half puts the resolution dropdown in the top half and the scaling
            // mode in the bottom half.
            Row(row, 80f);
            var anchor = row.Find("Anchor") as RectTransform;
            if (!anchor) return;
            Stretch(anchor);

            var back = anchor.Find("Background");
            if (back)
            {
                var bimg = back.GetComponent<Image>();
                Mark(bimg);
                if (bimg) bimg.enabled = false;
            }

            Half(anchor.Find("Resolutions") as RectTransform, true);
            Half(anchor.Find("Scaling mode") as RectTransform, false);
        }

        private void Half(RectTransform rt, bool top)
        {
            if (!rt) return;
            // Fills the top or bottom half of the parent exactly. The dropdown is 220 by 32 at the
            // right edge, and the label keeps 236 for it.
            rt.anchorMin = new Vector2(0f, top ? 0.5f : 0f);
            rt.anchorMax = new Vector2(1f, top ? 1f : 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            if (rt.Find("Resolution") is RectTransform res && res.TryGetComponent(out TMP_Dropdown dd))
            {
                Pin(res, 1f, 0.5f, 0f, 0f, CtlW, BoxH);
                Select(dd, res, false);
            }
            Label(Child(rt, "Label"), 236f);
        }

        private void ModeRow(RectTransform row)
        {
            // A 58-tall row. The label fills the upper half and sits on the middle line (3 below
            // it). The description fills the lower half, top-aligned, and keeps 236 on the right
            // for the stepper.
            Row(row, 58f);
            if (row.Find("Stepper") is RectTransform stepper) Stepper(stepper);

            var lab = Child(row, "Label");
            if (lab)
            {
                Label(lab, 236f);
                var lt = lab.rectTransform;
                lt.anchorMin = new Vector2(0f, 0.5f);
                lt.offsetMin = new Vector2(0f, -3f);
                lab.alignment = TextAlignmentOptions.BottomLeft;
            }

            var descr = Child(row, "GraphicsModeDescr");
            if (descr)
            {
                Mark(descr);
                var dt = descr.rectTransform;
                dt.anchorMin = Vector2.zero;
                dt.anchorMax = new Vector2(1f, 0.5f);
                dt.pivot = new Vector2(0f, 1f);
                dt.offsetMin = Vector2.zero;
                dt.offsetMax = new Vector2(-236f, -1f);
                // The description wraps and shrinks from 13 down to 10 before it ends in an
                // ellipsis.
                descr.enableAutoSizing = true;
                descr.fontSizeMin = 10f;
                Tx(descr, Fonts.Regular, 13f, Palette.Ash);
                descr.alignment = TextAlignmentOptions.TopLeft;
                descr.textWrappingMode = TextWrappingModes.Normal;
                descr.overflowMode = TextOverflowModes.Ellipsis;
                descr.raycastTarget = false;
            }
        }

        private void QualityRow(RectTransform row)
        {
            Row(row, RowH);
            if (!row.TryGetComponent(out Slider sl)) return;
            var info = row.Find("Info") as RectTransform;
            // Passing no value and a width of 150 makes the track leave room for the info block,
            // which holds the readout and the warning icon.
            SliderRow(sl, null, QValW);

            if (info)
            {
                // The info block's layout group lines the readout and the icon up against the
                // right edge, 4 apart, at their own sizes.
                Pin(info, 1f, 0.5f, 0f, 0f, QValW, 34f);
                var lg = info.GetComponent<HorizontalOrVerticalLayoutGroup>();
                if (lg)
                {
                    lg.spacing = 4f;
                    lg.childAlignment = TextAnchor.MiddleRight;
                    lg.reverseArrangement = false;
                    lg.childControlWidth = false;
                    lg.childControlHeight = false;
                    lg.childForceExpandWidth = false;
                    lg.childForceExpandHeight = false;
                    lg.padding = new RectOffset(0, 0, 0, 0);
                }

                if (info.Find("Value") is RectTransform value)
                {
                    value.sizeDelta = new Vector2(128f, 34f);
                    var v = value.GetComponent<TMP_Text>();
                    if (v)
                    {
                        Value(v);
                        // The readout may wrap to two lines. It auto-sizes from 10 to 14, and a
                        // -12 line spacing keeps both lines within 34 units.
                        v.textWrappingMode = TextWrappingModes.Normal;
                        v.overflowMode = TextOverflowModes.Ellipsis;
                        v.enableAutoSizing = true;
                        v.fontSizeMin = 10f;
                        v.fontSizeMax = Shift;
                        v.lineSpacing = -12f;
                    }
                }

                if (info.Find("Warning") is RectTransform warning)
                {
                    warning.sizeDelta = new Vector2(18f, 18f);
                    var le = warning.GetComponent<LayoutElement>();
                    if (le)
                    {
                        le.preferredWidth = 18f;
                        le.preferredHeight = 18f;
                    }
                    var wimg = warning.GetComponent<Image>();
                    if (wimg)
                    {
                        Mark(wimg);
                        wimg.preserveAspect = true;
                        wimg.color = Palette.Gold;
                    }
                }
            }

            // SkinMark and MarkTree stop Scan from touching this row again.
            if (!row.GetComponent<SkinMark>()) row.gameObject.AddComponent<SkinMark>();
            MarkTree(row);
        }

        private void QualityToggles(RectTransform row)
        {
            Row(row, RowH);
            _qRow = row;
            var grid = row.Find("Grid") as RectTransform;
            if (!grid) return;
            _qGrid = grid;
            Stretch(grid);

            var gl = grid.GetComponent<GridLayoutGroup>();
            if (gl)
            {
                gl.padding = new RectOffset(0, 0, 0, 0);
                _qGl = gl;
                // Two columns 24 apart. The cell width of 330 is a placeholder that Fill replaces.
                gl.cellSize = new Vector2(330f, RowH);
                gl.spacing = new Vector2(24f, 0f);
                gl.startAxis = GridLayoutGroup.Axis.Horizontal;
                gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gl.constraintCount = 2;
                gl.childAlignment = TextAnchor.UpperLeft;
            }

            for (int i = 0; i < grid.childCount; i++)
            {
                var cell = grid.GetChild(i);
                if (cell.TryGetComponent(out Toggle tg))
                {
                    // Toggle labels in this grid use size Gap (16). Each cell is marked so Scan
                    // skips it.
                    ToggleRow(tg, 0f, Gap);
                    if (!cell.GetComponent<SkinMark>()) cell.gameObject.AddComponent<SkinMark>();
                    MarkTree(cell);
                }
            }
        }

        // Quality toggle row height follows the number of active toggles (two per row).
        private void QualityGrid()
        {
            if (!_qRow || !_qGrid) return;
            int count = 0;
            for (int i = 0; i < _qGrid.childCount; i++)
                if (_qGrid.GetChild(i).gameObject.activeSelf) count++;
            if (count == _qCount) return;
            _qCount = count;
            // Rows are the count divided by 2, rounded up, with at least one row. Five active
            // toggles give 3 rows, 120 tall; none gives 40. Nothing changes while the count stays
            // the same.
            float h = Mathf.Max(1, (count + 1) / 2) * RowH;
            Row(_qRow, h);
        }

        // ------------------------------------------------------------------
        // Generic pass over everything not styled explicitly

        private bool Marked(Transform t)
        {
            // Walks from t up to this object's transform, not including it, and returns true if
            // any transform on the way has a SkinMark.
            for (var root = transform; t && t != root; t = t.parent)
                if (t.TryGetComponent(out SkinMark _)) return true;
            return false;
        }

        private void Scan()
        {
            // Dropdowns go first so that Select marks their images and captions before the image
            // and text passes reach them. Buttons come before images for the same reason.
            GetComponentsInChildren(true, Ds);
            for (int i = 0; i < Ds.Count; i++)
            {
                var d = Ds[i];
                // Add runs before Marked, so even a component under a SkinMark is recorded and not
                // checked again on later scans.
                if (_seen.Add(d.GetInstanceID()) && !Marked(d.transform))
                    Select(d, (RectTransform)d.transform, false);
            }
            Ds.Clear();

            // The tab handlers are collected once per scan for IsTab.
            var tabs = GetComponentsInChildren<TabHandler>(true);
            GetComponentsInChildren(true, Bs);
            for (int i = 0; i < Bs.Count; i++)
            {
                var b = Bs[i];
                if (_seen.Add(b.GetInstanceID()) && !Marked(b.transform)) GenButton(b, tabs);
            }
            Bs.Clear();

            GetComponentsInChildren(true, Ts);
            for (int i = 0; i < Ts.Count; i++)
            {
                var tg = Ts[i];
                if (_seen.Add(tg.GetInstanceID()) && !Marked(tg.transform)) SwitchSkin.Add(tg, _seen, false);
            }
            Ts.Clear();

            GetComponentsInChildren(true, Ss);
            for (int i = 0; i < Ss.Count; i++)
            {
                var s = Ss[i];
                if (_seen.Add(s.GetInstanceID()) && !Marked(s.transform)) GenSlider(s);
            }
            Ss.Clear();

            GetComponentsInChildren(true, Sbs);
            for (int i = 0; i < Sbs.Count; i++)
            {
                var sb = Sbs[i];
                if (_seen.Add(sb.GetInstanceID()) && !Marked(sb.transform)) Bar(sb);
            }
            Sbs.Clear();

            GetComponentsInChildren(true, Is);
            for (int i = 0; i < Is.Count; i++)
            {
                var img = Is[i];
                if (_seen.Add(img.GetInstanceID()) && !Marked(img.transform)) GenImage(img);
            }
            Is.Clear();

            GetComponentsInChildren(true, Ms);
            for (int i = 0; i < Ms.Count; i++)
            {
                var tmp = Ms[i];
                if (_seen.Add(tmp.GetInstanceID()) && !Marked(tmp.transform)) GenTmp(tmp);
            }
            Ms.Clear();

            GetComponentsInChildren(true, Xs);
            for (int i = 0; i < Xs.Count; i++)
                if (_seen.Add(Xs[i].GetInstanceID())) TextMirror.Add(Xs[i]);
            Xs.Clear();

            GetComponentsInChildren(true, Srs);
            // Zero sensitivity is set on every scroll view at each scan, without the _seen check,
            // so wheel input goes only through Wheel.
            for (int i = 0; i < Srs.Count; i++) Srs[i].scrollSensitivity = 0f;
            Srs.Clear();

            GetComponentsInChildren(true, Shs);
            for (int i = 0; i < Shs.Count; i++)
                if (_seen.Add(Shs[i].GetInstanceID())) Shs[i].enabled = false;
            Shs.Clear();
        }

        private static bool IsTab(Button b, TabHandler[] tabs)
        {
            // Linear search through every handler's tab list.
            for (int i = 0; i < tabs.Length; i++)
                for (int k = 0; k < tabs[i].m_tabs.Count; k++)
                    if (tabs[i].m_tabs[k].m_button == b) return true;
            return false;
        }

        private void GenButton(Button b, TabHandler[] tabs)
        {
            var rt = (RectTransform)b.transform;
            var img = b.GetComponent<Image>();
            Mark(img);

            // Buttons whose name ends in "Dialog" get only a flat half-strength shade and no
            // transition; their children are left as they are.
            if (b.name.EndsWith("Dialog"))
            {
                b.transition = Selectable.Transition.None;
                if (img)
                {
                    img.sprite = null;
                    img.color = Palette.Shade(0.5f);
                }
                return;
            }

            var sel = rt.Find("Selected");
            if (sel)
            {
                var si = sel.GetComponent<Image>();
                if (si) { Mark(si); si.enabled = false; }
                foreach (var st in sel.GetComponentsInChildren<TMP_Text>(true)) { Mark(st); st.enabled = false; }
            }

            bool tab = IsTab(b, tabs);
            // A non-tab button counts as small when its width is between 0 and 120 and its height
            // is under 40. Other non-tab buttons are capped at 34 tall.
            bool small = !tab && rt.sizeDelta.x > 0f && rt.sizeDelta.x < 120f && rt.sizeDelta.y < RowH;
            if (!tab && rt.sizeDelta.y > 34f) rt.sizeDelta = new Vector2(rt.sizeDelta.x, 34f);

            string name = b.name;
            // Kind 5 is tab, 3 is small, 0 is Yes or Ok, and 4 is anything else. The small test
            // runs first, so an Ok button 100 by 30 is given kind 3, not 0.
            int kind = tab ? 5 : small ? 3 : name == "Yes" || name == "Ok" ? 0 : 4;
            ButtonSkin.Add(b, img, kind);

            foreach (var m in b.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Disabled texts are skipped. Texts under key hints are marked but keep their
                // prefab style.
                if (!m.enabled) continue;
                var p = m.transform.parent;
                Mark(m);
                if (p && (p.name == "KeyHint" || p.name == "gamepad_hint")) continue;
                if (kind == 5)
                    Tx(m, Fonts.Forum, Shift, Palette.Ash, 1.5f, true);
                else if (kind == 3)
                    Tx(m, Fonts.SemiBold, 13f, Palette.Parchment, 0.4f);
                else
                    Tx(m, Fonts.Forum, Shift, kind == 0 ? Palette.Ink : Palette.Parchment, 3f, true);
            }
        }

        private void GenSlider(Slider s)
        {
            // Unlike SliderRow, the generic pass keeps each part's horizontal placement and only
            // slims the track and fill to 8 tall, centred vertically.
            s.transition = Selectable.Transition.None;
            var root = s.transform;

            var bg = root.Find("Background") as RectTransform;
            var bgImg = bg ? bg.GetComponent<Image>() : null;
            if (bgImg)
            {
                Mark(bgImg);
                Slim(bg, 8f);
                SliderBar.Crisp(bgImg, SliderBar.TrackSprite);
            }

            if (root.Find("Fill Area") is RectTransform fa) Slim(fa, 8f);

            var fill = s.fillRect ? s.fillRect : root.Find("Fill Area/Fill") as RectTransform;
            var fillImg = fill ? fill.GetComponent<Image>() : null;
            if (fillImg)
            {
                Mark(fillImg);
                SliderBar.Crisp(fillImg, SliderBar.FillSprite);
                fill.offsetMin = new Vector2(2f, 2f);
                fill.offsetMax = new Vector2(-2f, -2f);
            }

            var handle = s.handleRect ? s.handleRect : root.Find("Handle Slide Area/Handle") as RectTransform;
            var kimg = handle ? handle.GetComponent<Image>() : null;
            if (!kimg) return;
            Mark(kimg);
            kimg.sprite = SliderBar.KnobSprite;
            kimg.type = Image.Type.Simple;
            kimg.color = Color.white;
            kimg.preserveAspect = true;
            handle.anchorMin = new Vector2(handle.anchorMin.x, 0.5f);
            handle.anchorMax = new Vector2(handle.anchorMax.x, 0.5f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.sizeDelta = new Vector2(Shift, Shift);
            // The knob keeps its x and is centred vertically at 14 by 14.
            handle.anchoredPosition = new Vector2(handle.anchoredPosition.x, 0f);
        }

        private static void Slim(RectTransform rt, float h)
        {
            // Keeps the horizontal anchors, width and x. Sets height h and centres the rect
            // vertically.
            rt.anchorMin = new Vector2(rt.anchorMin.x, 0.5f);
            rt.anchorMax = new Vector2(rt.anchorMax.x, 0.5f);
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 0f);
        }

        private void GenImage(Image img)
        {
            var rt = (RectTransform)img.transform;
            var parent = rt.parent;
            string parentName = parent ? parent.name : "";
            string sprite = img.sprite ? img.sprite.name : "";

            // Dialog backdrops, "panel" and separators are matched by their own name before any
            // sprite test.
            switch (rt.name)
            {
                case "BindDialog": case "ResolutionDialog": case "ResolutionSwitchDialog":
                    img.sprite = null;
                    img.color = Palette.Shade(0.5f);
                    return;
                case "panel":
                    img.sprite = Skin.Sliced(64, Styles.Panel, 0);
                    img.type = Image.Type.Sliced;
                    img.color = Color.white;
                    return;
                case "Separator": case "HeaderLine":
                    img.sprite = null;
                    img.type = Image.Type.Simple;
                    img.color = Palette.BrassLine14;
                    if (rt.sizeDelta.y > 1f) rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1f);
                    return;
            }

            if (parentName == "SettingsTooltip")
            {
                img.sprite = Skin.Sliced(40, Styles.Glass78, 0);
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                return;
            }

            var size = rt.rect.size;
            // A wide "UISprite" (300 or more) is hidden. Wood, panel or background sprites are
            // hidden at 600 or wider, and smaller ones get the panel sprite. The size is read from
            // the current layout when the scan runs.
            if (sprite == "UISprite" && size.x >= 300f)
            {
                img.enabled = false;
                return;
            }
            if (sprite.StartsWith("woodpanel") || sprite.Contains("panel_interior") || sprite.Contains("bkg"))
            {
                if (size.x >= 600f)
                {
                    img.enabled = false;
                    return;
                }
                img.sprite = Skin.Sliced(48, Styles.Panel, 0);
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                return;
            }
            // Stepper value boxes outside the explicit pages get the same box as Stepper. Images
            // that match no rule keep their prefab look.
            if (rt.name == "Value" && (parentName == "GUIStepper" || parentName == "Stepper"))
            {
                img.sprite = _box;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 2f;
                img.color = Color.white;
            }
        }

        private void GenTmp(TextMeshProUGUI tmp)
        {
            var parent = tmp.transform.parent;
            // Key hint texts keep their prefab style.
            if (parent && (parent.name == "KeyHint" || parent.name == "gamepad_hint")) return;

            string name = tmp.name;
            float size = tmp.fontSize;
            if (name == "Value")
            {
                Tx(tmp, Fonts.SemiBold, Shift, Palette.Gold);
                return;
            }
            if (name == "Topic")
            {
                Tx(tmp, Fonts.SemiBold, Shift, Palette.Gold);
                return;
            }
            if (parent && parent.name == "Background" && name == "Text")
            {
                Tx(tmp, Fonts.Regular, 13f, Palette.Linen);
                return;
            }
            // Other texts are grouped by their current size: 30 or more becomes a 24 uppercase
            // title, 19 or more an 18 heading, and anything smaller 15 body text. A 22-unit text
            // becomes an 18 gold heading.
            if (size >= 30f)
            {
                Tx(tmp, Fonts.Forum, 24f, Palette.Gold, 10f, true);
                return;
            }
            if (size >= 19f)
            {
                Tx(tmp, Fonts.Forum, 18f, Palette.Gold, 4f);
                return;
            }
            Tx(tmp, Fonts.Medium, 15f, Palette.Parchment);
        }

        // ------------------------------------------------------------------
        // Per frame

        private void LateUpdate()
        {
            // Unscaled time, so the animations still run when game time is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            int hier = transform.hierarchyCount;
            // A change in the hierarchy count means children were added or removed, so the generic
            // pass and the quality grid run again.
            if (hier != _hier)
            {
                _hier = hier;
                Scan();
                QualityGrid();
            }
            if (!_panel) return;

            if (!_canvasRt)
            {
                var canvas = GetComponentInParent<Canvas>();
                // The root canvas's rect is cached. Without a canvas, this object's own rect is
                // used.
                _canvasRt = canvas ? (RectTransform)canvas.rootCanvas.transform : _root;
            }
            var size = _canvasRt.rect.size;
            float scale = HudRoot.Scale * Prefs.Menu.Scale;
            if (size != _canvas || scale != _scale)
            {
                // With a zero width, _canvas is left unchanged, so the layout is tried again next
                // frame.
                if (size.x > 0f)
                {
                    _canvas = size;
                    _scale = scale;
                    // The panel is sized to the stage and scaled back up. At 1920 by 1080 with
                    // scale 1.25, the stage is 1536 by 864, and the scaled panel fills the canvas.
                    var stage = size / scale;
                    _panel.sizeDelta = stage;
                    _panel.localScale = new Vector3(scale, scale, 1f);
                    Layout(stage);
                }
            }

            // The panel fades in over 0.32 s with a cubic ease-out; at 0.16 s its alpha is 0.875.
            // _clock keeps running to 1.2 s, which covers the stagger of up to about 18 entries:
            // (1.2 - 0.36) / 0.045.
            if (_clock < 1.2f)
            {
                _clock += dt;
                float t = Mathf.Clamp01(_clock / 0.32f);
                if (_panelCg) _panelCg.alpha = 1f - (1f - t) * (1f - t) * (1f - t);
            }

            for (int i = 0; i < _fits.Count; i++)
            {
                var f = _fits[i];
                // Compared by reference, so a new string object triggers a measurement even if its
                // text is equal. The width is the measured caption plus Pad, rounded up, at least
                // Min. A caption of 83.2 plus 28 gives 112.
                if (!f.L || ReferenceEquals(f.L.text, f.Last)) continue;
                f.Last = f.L.text;
                float w = Mathf.Max(f.Min, Mathf.Ceil(Ui.Measure(f.L, f.Last).x + f.Pad));
                f.Rt.sizeDelta = new Vector2(w, f.Rt.sizeDelta.y);
                if (f.Le) f.Le.preferredWidth = w;
            }

            for (int i = 0; i < _grows.Count; i++)
            {
                var g = _grows[i];
                if (!g.X) continue;
                // The row or spacer becomes Extra tall when the note is active and 0 when it is
                // not, changing only when the state flips.
                int on = g.X.activeSelf ? 1 : 0;
                if (on != g.Last)
                {
                    g.Last = on;
                    Row(g.Row, on == 1 ? g.Extra : 0f);
                }
            }

            // _lang starts null, so the first frame sets the eyebrow and section texts. They are
            // set again whenever Loc.Stamp changes.
            if (_eyebrow && _lang != Loc.Stamp)
            {
                _lang = Loc.Stamp;
                _eyebrow.text = Loc.MenuTitle;
                SecText();
            }

            if (_backEntry != null && _backEntry.L && !ReferenceEquals(_backEntry.L.text, _backText))
            {
                _backText = _backEntry.L.text;
                // The hint copies the Back label whenever a new string object is assigned to it.
                _hint.text = "Esc  ·  " + _backText;
            }

            Entries(dt);
            Tabs(dt);
            Wheel(dt);
        }

        // Staggered reveal and hover slide of the column entries.
        private void Entries(float dt)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Hidden entries lose their hover, so they don't come back highlighted.
                if (!e.Rt.gameObject.activeInHierarchy)
                {
                    e.Hover = false;
                    continue;
                }

                // Each entry starts 0.045 s after the one before and fades in over 0.36 s with a
                // cubic ease-out. Order 2 at 0.27 s gives a raw value of 0.5, so alpha is 0.875.
                float r = Mathf.Clamp01((_clock - e.Order * 0.045f) / 0.36f);
                r = 1f - (1f - r) * (1f - r) * (1f - r);
                if (r != e.Reveal)
                {
                    e.Reveal = r;
                    e.G.alpha = r;
                }

                // The target is 1 when hovered, or for a tab whose button is not interactable,
                // which is taken as the current tab. The update is skipped once the entry has
                // settled and is fully revealed.
                float target = e.Hover || e.Tab && !e.B.interactable ? 1f : 0f;
                if (e.Slide == target && r >= 1f) continue;

                // Slide moves at 6 per second, so a full change takes about 0.17 s. s is its
                // smoothstep.
                e.Slide = Mathf.MoveTowards(e.Slide, target, dt * 6f);
                float s = e.Slide * e.Slide * (3f - 2f * e.Slide);
                // In the column layout the label slides in from 18 to the left during the reveal
                // and moves up to 14 right on hover. The centred layout keeps it in place.
                float x = _center ? 0f : (1f - r) * -18f + s * Shift;
                if (e.L)
                {
                    e.L.rectTransform.anchoredPosition = new Vector2(x, 0f);
                    e.L.color = Color.Lerp(e.Color, Palette.Gold, s);
                }

                if (_center && e.Tab)
                {
                    bool current = !e.B.interactable;
                    // The centred tab bar grows to the label width less 8. A tab that is not
                    // current only reaches 60% of that width at half opacity.
                    e.Mark.sizeDelta = new Vector2(Mathf.Max(0f, e.W - 8f) * (current ? s : s * 0.6f), 2f);
                    e.MarkImg.color = new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, current ? s : s * 0.5f);
                }
                else
                {
                    // The diamond moves from -34 to -24 and follows the label's offset. It fades
                    // in and scales from 0.6 to 1.
                    e.Mark.anchoredPosition = new Vector2(-34f + s * 10f + x, 0f);
                    e.MarkImg.color = new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, s);
                    float k = 0.6f + 0.4f * s;
                    e.Mark.localScale = new Vector3(k, k, 1f);
                }
            }
        }

        // Page header follows the active tab; content slides in from the side of travel.
        private void Tabs(float dt)
        {
            if (!_tabs) return;
            int active = _tabs.GetActiveTab();
            if (active != _tab)
            {
                // A real switch (not the first read after Activated) records which way the tab
                // index moved and restarts the slide.
                if (_tab >= 0)
                {
                    _dir = active > _tab ? 1 : -1;
                    _tabT = 0f;
                }
                _tab = active;
                _headSrc = null;
                // The header's source is the label of the entry whose button is the active tab's
                // button. The header copies it whenever that label gets a new string.
                if (_tab >= 0 && _tab < _tabs.m_tabs.Count)
                    for (int i = 0; i < _entries.Count; i++)
                        if (_entries[i].B == _tabs.m_tabs[_tab].m_button)
                        {
                            _headSrc = _entries[i].L;
                            break;
                        }
            }

            if (_headSrc && !ReferenceEquals(_headSrc.text, _head.text)) _head.text = _headSrc.text;

            if (!_content || _tabT >= 1f) return;

            // The slide lasts 0.42 s. Alpha is a smoothstep over the first 70%, and the 28-unit
            // offset eases out along a quartic curve. Halfway through, alpha is about 0.80 and the
            // content is 1.75 from its resting place.
            _tabT = Mathf.Min(1f, _tabT + dt / 0.42f);
            float fade = Mathf.Clamp01(_tabT / 0.7f);
            fade = fade * fade * (3f - 2f * fade);
            float inv = 1f - _tabT;
            float move = 1f - inv * inv * inv * inv;
            if (_contentCg) _contentCg.alpha = fade;
            _content.anchoredPosition = _contentPos + new Vector2(_dir * (1f - move) * ItemH, 0f);

            // The header fades over the first 80% and moves in from 12 to the left, while its rule
            // grows from 40% to full width.
            float h = Mathf.Clamp01(_tabT / 0.8f);
            float hs = 1f - (1f - h) * (1f - h) * (1f - h);
            _head.alpha = h * h * (3f - 2f * h);
            _head.rectTransform.anchoredPosition = _headPos + new Vector2((1f - hs) * -12f, 0f);
            _headRule.localScale = new Vector3(0.4f + 0.6f * hs, 1f, 1f);
        }

        // Smooth mouse-wheel scrolling for the scroll view under the pointer.
        private void Wheel(float dt)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f)
            {
                // Only active scroll views are tested. The pointer is mapped with the canvas
                // camera, or none for overlay canvases. When several contain the pointer, the last
                // one in the list wins.
                GetComponentsInChildren(false, Srs);
                if (!_canvasC) _canvasC = GetComponentInParent<Canvas>();
                var cam = !_canvasC || _canvasC.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvasC.worldCamera;
                Vector2 pointer = ZInput.pointerPosition;
                ScrollRect hit = null;
                for (int i = 0; i < Srs.Count; i++)
                {
                    var sr = Srs[i];
                    if (!sr.vertical || !sr.content) continue;
                    var area = sr.viewport ? sr.viewport : (RectTransform)sr.transform;
                    if (RectTransformUtility.RectangleContainsScreenPoint(area, pointer, cam)) hit = sr;
                }
                Srs.Clear();

                if (hit)
                {
                    var content = hit.content;
                    var view = hit.viewport ? hit.viewport : (RectTransform)hit.transform;
                    // range is how far the content can scroll. Views whose content fits are
                    // ignored.
                    float range = content.rect.height - view.rect.height;
                    if (range > 0f)
                    {
                        // When the pointer moves to another view, the target starts from that
                        // view's current position.
                        if (hit != _wsr)
                        {
                            _wsr = hit;
                            _wy = content.anchoredPosition.y;
                        }
                        float step = hit.GetComponentInParent<TMP_Dropdown>() ? 84f : 120f;
                        // Each wheel notch moves the target 84 inside a dropdown list and 120
                        // elsewhere. Wheel up lowers y, towards the top. The target is kept
                        // between 0 and range, and StopMovement cancels the ScrollRect's own
                        // velocity.
                        _wy = Mathf.Clamp(_wy - Mathf.Sign(wheel) * step, 0f, range);
                        hit.StopMovement();
                    }
                }
            }

            if (!_wsr) return;
            var target = _wsr.content;
            float y = target.anchoredPosition.y;
            float d = _wy - y;
            // Within 0.5 of the target the content snaps to it and tracking stops.
            if (Mathf.Abs(d) < 0.5f)
            {
                target.anchoredPosition = new Vector2(target.anchoredPosition.x, _wy);
                _wsr = null;
                return;
            }
            // Each frame closes 1 - e^(-20·dt) of the remaining distance, about 28% at 60 fps, so
            // the speed does not depend on frame rate.
            target.anchoredPosition = new Vector2(target.anchoredPosition.x, y + d * (1f - Mathf.Exp(-dt * 20f)));
        }
    }
}
