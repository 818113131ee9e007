/*
 * Builds a custom main-menu overlay on top of the game's start screen. It shows a column of rows
 * that mirror the built-in menu buttons, a centred strip of small link rows, and a version legend,
 * all under one root canvas group that fades in and out. The constructor creates every row object
 * up front and leaves it hidden. Each Tick decides whether the overlay is wanted, rescans the
 * source buttons when needed, lays them out and animates them. A row click is forwarded to the
 * copied button's onClick or to a stored action. A LateUpdate driver separately fades the original
 * menu children and logos to the opposite state, and the changelog window gets its own panel and
 * close row.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using LanlaNia.Warmup;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    public sealed class MainMenuView
    {
        /// <summary>
        /// Bottom offset of the stack in the bottom layout; Tick also uses it as the target when
        /// sliding in.
        /// </summary>
        private const float BaseY = 150f;
        private const float LeftX = 120f;
        /// <summary>
        /// Case-insensitive names of the built-in buttons: they stay listed when mod extras are off
        /// and never get an owner tag. The clone made by LookEntry is included so it passes the
        /// same filter.
        /// </summary>
        private static readonly HashSet<string> Vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Start game", "Cinematics", "Settings", "Credits", "Exit", "LanlaNia_MenuLook" };
        /// <summary>
        /// Capacity of the row pool and every parallel per-row array. Scan stops collecting at this
        /// count, and its insertions only run while n &lt; Max.
        /// </summary>
        private const int Max = 24;
        private const float Top = 40f;
        /// <summary>
        /// Height of the first row outside cinematics mode; RowHeight adds 13 to either height when
        /// the row has a tag line.
        /// </summary>
        private const float FirstH = 60f;
        private const float RowH = 42f;
        /// <summary>
        /// Opened by the extra link row that Scan inserts just before the last entry.
        /// </summary>
        public const string DiscordUrl = "https://community.example/invite";
        /// <summary>
        /// Forwards LateUpdate to a callback, so Late runs after the frame's Update calls for as
        /// long as the overlay root exists.
        /// </summary>
        public sealed class MainMenuDriver : MonoBehaviour
        {
            public Action Late;
            private void LateUpdate() { Late?.Invoke(); }
        }
        private readonly FejdStartup _f;
        private readonly RectTransform _root;
        private readonly CanvasGroup _group;
        private readonly RectTransform _stack;
        private readonly CanvasGroup _stackGroup;
        /// <summary>
        /// Parallel arrays indexed by row: only entries below _count are valid, and Scan rewrites
        /// them on each pass.
        /// </summary>
        private readonly MenuRow[] _rows = new MenuRow[Max];
        private readonly Button[] _src = new Button[Max];
        private readonly string[] _text = new string[Max];
        private readonly string[] _tag = new string[Max];
        private readonly Action[] _act = new Action[Max];
        /// <summary>
        /// Starts at -1 so the first Side() call always applies a layout.
        /// </summary>
        private int _side = -1;
        private readonly bool[] _off = new bool[Max];
        private readonly RectTransform _glow;
        private readonly TextMeshProUGUI _legend;
        /// <summary>
        /// True when the last Scan read the cinematics list; RowHeight and Layout style rows by it.
        /// </summary>
        private bool _cin;
        private RectTransform _wash, _orn;
        private readonly MenuLookDialog _look;
        private RectTransform _rule;
        private readonly List<CanvasGroup> _logos = new List<CanvasGroup>(2);
        private Button _lookBtn;
        private TMP_Text _lookTxt;
        private int _count;
        private float _next;
        /// <summary>
        /// Seconds since the overlay last switched between shown and hidden; it drives the entrance
        /// ease.
        /// </summary>
        private float _clock;
        private bool _shown;
        private string _legendKey;
        private readonly RectTransform _links;
        private readonly MenuRow[] _linkRows = new MenuRow[4];
        private readonly Button[] _linkBtn = new Button[4];
        private Button _qc;
        /// <summary>
        /// Late collects the built-in menu children only once, on its first run.
        /// </summary>
        private bool _vanillaBuilt;
        /// <summary>
        /// Caches OwnerOf results per button, so the reflection lookup runs once per button.
        /// </summary>
        private readonly Dictionary<Button, string> _owners = new Dictionary<Button, string>(8);
        private readonly List<Button> _scan = new List<Button>(24);
        private float _qcNext;
        private readonly List<CanvasGroup> _vanilla = new List<CanvasGroup>(8);
        private MenuRow _clClose;
        private RectTransform _clPanel;
        /// <summary>
        /// Reused buffer for GetWorldCorners, avoiding an allocation on every frame.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        public MainMenuView(FejdStartup f)
        {
            _f = f;
            // The overlay is parented next to the built-in menu rather than inside it.
            Transform host = f.m_mainMenu.transform.parent;

            _root = Ui.Stretch(host, "LanlaNia_MainMenu"); _group = _root.gameObject.AddComponent<CanvasGroup>();
            // Starts invisible and click-through; Tick fades it in once Wanted() holds.
            _group.alpha = 0f; _group.blocksRaycasts = false; _group.interactable = false;

            _stack = Ui.Place(Ui.Node(_root, "stack"), .5f, 0f, 0f, BaseY, 480f, 360f);
            _stack.pivot = new Vector2(.5f, 0f);
            _stackGroup = _stack.gameObject.AddComponent<CanvasGroup>();

            // The glow reaches 70 units below the stack; Layout later sets its height to the stack
            // height plus 140.
            _glow = Ui.Place(Ui.Node(_stack, "glow"), .5f, 0f, 0f, -70f, 640f, 420f);
            _glow.pivot = new Vector2(.5f, 0f);
            Ui.Img(_glow, Skin.Radial(256, new Color(0, 0, 0, .62f))).raycastTarget = false;

            _wash = Ui.Node(_root, "wash");
            _wash.anchorMin = Vector2.zero; _wash.anchorMax = new Vector2(0f, 1f);
            // Stretched over the full height along the left edge, 900 units wide. It is made first
            // sibling so it draws behind everything, and is only enabled in the left layout.
            _wash.pivot = new Vector2(0f, .5f); _wash.offsetMin = Vector2.zero; _wash.offsetMax = new Vector2(900f, 0f);
            Ui.Img(_wash, Skin.HGradient(128, Palette.Shade(.80f), Palette.Clear)).raycastTarget = false;
            _wash.SetAsFirstSibling(); _wash.gameObject.SetActive(false);

            Ornament(_stack, out _orn);

            // The rule line replaces the ornament in the left layout, so it starts disabled.
            _rule = Ui.Place(Ui.Node(_stack, "rule"), 0f, 1f, 0f, -24f, 220f, 1f);
            _rule.pivot = new Vector2(0f, 1f);
            Ui.Img(_rule, Skin.HGradient(128, Palette.Brass75, Palette.Clear)).raycastTarget = false;
            _rule.gameObject.SetActive(false);

            _orn.anchorMin = _orn.anchorMax = _orn.pivot = new Vector2(.5f, 1f);
            _orn.anchoredPosition = new Vector2(0f, -20f);

            for (int i = 0; i < Max; i++)
            {
                // Copies the index so each row's callback keeps its own value instead of sharing
                // the loop variable.
                int idx = i;
                _rows[i] = new MenuRow(_stack, "r" + i, () => Click(idx));
                _rows[i].Root.gameObject.SetActive(false);
            }

            _legend = Ui.Label(_root, "legend", TextStyle.Medium(12.5f, Palette.Linen),
                .5f, 0f, 0f, 900f, TextAlignmentOptions.Top);
            _legend.color = Palette.Rgba(169, 156, 134, .80f);
            _legend.rectTransform.anchorMin = _legend.rectTransform.anchorMax = new Vector2(.5f, 0f);
            _legend.rectTransform.pivot = new Vector2(.5f, 0f);
            _legend.rectTransform.anchoredPosition = new Vector2(0f, 24f);

            // Bottom-centred strip holding the changelog, EULA, log and store links; Layout spaces
            // the visible ones.
            _links = Ui.Place(Ui.Node(_root, "links"), .5f, 0f, 0f, 56f, 600f, 28f);
            _links.pivot = new Vector2(.5f, 0f);

            for (int i = 0; i < _linkRows.Length; i++)
            {
                int idx = i;
                _linkRows[i] = new MenuRow(_links, "l" + i, () => ClickLink(idx), false);
                _linkRows[i].Root.gameObject.SetActive(false);
            }

            // Sibling index just after the built-in menu, so the overlay draws above it.
            _root.SetSiblingIndex(f.m_mainMenu.transform.GetSiblingIndex() + 1);
            _look = new MenuLookDialog(host);
            LookEntry();
            // Added last, so Late cannot run before every field it reads has been assigned.
            _root.gameObject.AddComponent<MainMenuDriver>().Late = Late;
        }
        /// <summary>
        /// Builds two 80-unit gradient lines that fade toward a small centre diamond and returns
        /// the root through the out parameter for the caller to place.
        /// </summary>
        public static void Ornament(Transform parent, out RectTransform root)
        {
            root = Ui.Node(parent, "ornament"); root.sizeDelta = new Vector2(200f, 9f);
            // With the pivot on its right edge, the left line ends 14 units left of centre; the
            // right line mirrors it, leaving room for the diamond.
            RectTransform l = Ui.Place(Ui.Node(root, "l"), .5f, .5f, -14f, 0f, 80f, 1f); l.pivot = new Vector2(1f, .5f);
            RectTransform r = Ui.Place(Ui.Node(root, "r"), .5f, .5f, 14f, 0f, 80f, 1f); r.pivot = new Vector2(0f, .5f);
            Ui.Img(l, Skin.HGradient(128, Palette.Clear, Palette.Brass75)).raycastTarget = false;
            Ui.Img(r, Skin.HGradient(128, Palette.Brass75, Palette.Clear)).raycastTarget = false;
            RectTransform d = Ui.Place(Ui.Node(root, "d"), .5f, .5f, 0f, 0f, 7f, 7f);
            d.localRotation = Quaternion.Euler(0, 0, 45f);
            Ui.Img(d, null, Palette.Gold).raycastTarget = false;
        }
        /// <summary>
        /// On its first run, sorts the built-in menu children. Names containing Logo go to _logos,
        /// names containing Changelog are skipped, and all others go to _vanilla. A CanvasGroup is
        /// added where none exists. Children that appear later are not picked up here.
        /// </summary>
        private void Late()
        {
            if (!_vanillaBuilt)
            {
                _vanillaBuilt = true;
                Transform m = _f.m_mainMenu.transform;
                for (int i = 0; i < m.childCount; i++)
                {
                    Transform c = m.GetChild(i);
                    if (c.name.IndexOf("Logo", StringComparison.OrdinalIgnoreCase) >= 0)
                        _logos.Add(c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>());
                    else if (c.name.IndexOf("Changelog", StringComparison.OrdinalIgnoreCase) < 0)
                        _vanilla.Add(c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>());
                }
            }
            // && binds tighter than ||, so the built-in menu shows when a gamepad is active (with
            // an input instance) or when the overlay preference is off.
            bool gone = ZInput.instance != null && ZInput.IsGamepadActive() || !Prefs.MainMenu.Active;
            float want = gone ? 1f : 0f;
            // Logos also stay visible while the overlay is shown if the MenuLogo setting is on.
            float logo = gone || Plugin.MenuLogo.Value ? 1f : 0f;
            for (int i = 0; i < _logos.Count; i++) { CanvasGroup g = _logos[i]; if (g && g.alpha != logo) g.alpha = logo; }
            for (int i = 0; i < _vanilla.Count; i++)
            {
                CanvasGroup g = _vanilla[i];
                // The Unity bool check skips groups whose objects have been destroyed.
                if (!g) continue;
                if (g.alpha != want) g.alpha = want;
                // Alpha 0 alone would still catch clicks, so raycast blocking follows the same
                // flag and keeps hidden built-in buttons from taking input under the overlay.
                if (g.blocksRaycasts != gone) g.blocksRaycasts = gone;
            }
        }
        /// <summary>
        /// The first call that finds a background image hides it and builds the glass panel and the
        /// close row; later calls only reapply VanillaSkin. If no image is ever found, no panel is
        /// built and FitChangelog does nothing.
        /// </summary>
        public void SkinChangelog()
        {
            GameObject cl = _f.m_changeLog;
            if (!cl) return;
            Image bg = cl.GetComponent<Image>() ?? cl.GetComponentInChildren<Image>(true);
            if (_clPanel == null && bg)
            {
                bg.color = Palette.Clear;
                _clPanel = Ui.Node(cl.transform, "LanlaNia_panel");
                _clPanel.anchorMin = _clPanel.anchorMax = _clPanel.pivot = new Vector2(.5f, .5f);
                // First sibling, so the panel draws behind the changelog contents.
                _clPanel.SetAsFirstSibling();
                Image pi = Ui.Img(_clPanel, null); pi.raycastTarget = false;
                VanillaSkin.Glass(pi);
                // Closes through the same handler as the show-changelog button; Tick maps Escape
                // to it as well.
                _clClose = new MenuRow(cl.transform, "LanlaNia_close", () => _f.OnButtonShowChangelog());
                _clClose.Root.anchorMin = _clClose.Root.anchorMax = _clClose.Root.pivot = new Vector2(.5f, 1f);
                _clClose.Set(Loc.CloseBtn, 20f, Palette.Parchment, Top);
            }
            VanillaSkin.Apply(cl.transform);
        }
        /// <summary>
        /// Fits the panel to the union of the world corners of the changelog root and its Topic and
        /// PatchlogScroll descendants. It pads 22 units on each side, 10 below and 16 above, all
        /// scaled by s. For example, with s = 2 and min.x = 100, lo.x is 56. The close row is
        /// centred 6·s below the padded bottom.
        /// </summary>
        private void FitChangelog()
        {
            if (_clPanel == null) return;
            Transform cl = _f.m_changeLog.transform;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            string[] names = { null, "Topic", "PatchlogScroll" };
            // Falls back to 1 when the scale is not positive, which keeps the division below from
            // going to zero or flipping sign.
            float s = cl.lossyScale.x > 0f ? cl.lossyScale.x : 1f;
            for (int n = 0; n < names.Length; n++)
            {
                // A null name stands for the changelog root itself.
                Transform t = names[n] == null ? cl : FindDeep(cl, names[n]);
                if (!t) continue;
                ((RectTransform)t).GetWorldCorners(_corners);
                for (int i = 0; i < 4; i++) { min = Vector2.Min(min, _corners[i]); max = Vector2.Max(max, _corners[i]); }
            }
            Vector2 lo = new Vector2(min.x - 22f * s, min.y - 10f * s);
            Vector2 hi = new Vector2(max.x + 22f * s, max.y + 16f * s);
            _clPanel.position = new Vector3((lo.x + hi.x) * .5f, (lo.y + hi.y) * .5f, cl.position.z);
            // Divides by the scale to turn the world-space extent back into local size units.
            _clPanel.sizeDelta = new Vector2((hi.x - lo.x) / s, (hi.y - lo.y) / s);
            _clClose.Root.position = new Vector3((lo.x + hi.x) * .5f, lo.y - 6f * s, cl.position.z);
        }
        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, including the root and
        /// inactive objects, or null when nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) if (all[i].name == name) return all[i];
            return null;
        }
        private void Click(int i)
        {
            // Rows at or beyond _count may still hold old data from earlier scans, so they are
            // ignored.
            if (i >= _count) return;
            // A stored action takes precedence; entries with no source button rely on it.
            if (_act[i] != null) { _act[i](); return; }
            if (_src[i]) _src[i].onClick.Invoke();
        }
        private void ClickLink(int i) { if (_linkBtn[i]) _linkBtn[i].onClick.Invoke(); }
        /// <summary>
        /// Prefers TextMeshPro text, then legacy Text, both searched including inactive children,
        /// and falls back to the object name.
        /// </summary>
        public static string LabelOf(Button b)
        {
            TMP_Text tmp = b.GetComponentInChildren<TMP_Text>(true);
            if (tmp && !string.IsNullOrEmpty(tmp.text)) return tmp.text;
            Text t = b.GetComponentInChildren<Text>(true);
            return t && !string.IsNullOrEmpty(t.text) ? t.text : b.name;
        }
        /// <summary>
        /// Copies the active buttons of the current list into the row arrays, reorders them,
        /// inserts extra entries, updates the link strip and relays out.
        /// </summary>
        private void Scan()
        {
            _scan.Clear();
            // Records the mode in _cin, so RowHeight and Layout use the same mode as this scan.
            bool cin = _cin = Cin();
            GameObject list = cin ? _f.m_cinematicsMenuList : _f.m_menuList;
            if (list) list.GetComponentsInChildren(false, _scan);
            int n = 0;
            for (int k = 0; k < _scan.Count && n < Max; k++)
            {
                Button b = _scan[k];
                // In cinematics mode, non-interactable buttons are kept and shown disabled; in the
                // main list they are skipped, so _off ends up false there.
                if (!b.gameObject.activeInHierarchy || (!cin && !b.interactable)) continue;
                // Our own rows live under _stack and would also pass the
                // name-based vanilla check, duplicating the column.
                if (b.transform.IsChildOf(_root)) continue;
                string lab = LabelOf(b);
                if (string.IsNullOrEmpty(lab)) continue;
                // With mod extras off, the main list only keeps built-in names.
                if (!cin && !Plugin.MenuModExtras.Value && !Vanilla.Contains(b.name)) continue;
                _src[n] = b; _text[n] = lab; _tag[n] = cin ? null : OwnerOf(b); _act[n] = null; _off[n] = !b.interactable; n++;
            }
            _scan.Clear();
            // Move Start to the front if any mod inserted ahead of it.
            if (!cin)
                for (int i = 1; i < n; i++)
                {
                    // Rotates Start to index 0 and shifts the entries before it down by one. For
                    // example, [Mod, Settings, Start] becomes [Start, Mod, Settings].
                    if (!_src[i] || !string.Equals(_src[i].name, "Start game", StringComparison.OrdinalIgnoreCase)) continue;
                    Button sb = _src[i]; string so = _text[i], st = _tag[i]; bool soff = _off[i];
                    for (int j = i; j > 0; j--) { _src[j] = _src[j - 1]; _text[j] = _text[j - 1]; _tag[j] = _tag[j - 1]; _act[j] = _act[j - 1]; _off[j] = _off[j - 1]; }
                    _src[0] = sb; _text[0] = so; _tag[0] = st; _act[0] = null; _off[0] = soff;
                    break;
                }
            if (!cin)
            {
                QuickConfig();
                // Inserts the quick-config button before the last entry, which needs free capacity
                // (n < Max).
                if (_qc && _qc.gameObject.activeInHierarchy && Plugin.MenuModExtras.Value && n > 0 && n < Max)
                {
                    // Example with n = 3: [Start, Settings, Exit] becomes [Start, Settings, QC,
                    // Exit].
                    int at = n - 1;
                    for (int j = n; j > at; j--) { _src[j] = _src[j - 1]; _text[j] = _text[j - 1]; _tag[j] = _tag[j - 1]; _act[j] = _act[j - 1]; _off[j] = _off[j - 1]; }
                    _src[at] = _qc; _text[at] = LabelOf(_qc); _tag[at] = OwnerOf(_qc); _act[at] = null; _off[at] = !_qc.interactable; n++;
                }
            }
            // Also goes before the last entry, so after the quick-config insert it lands between
            // that button and the last row.
            if (!cin && n > 0 && n < Max)
            {
                int at = n - 1;
                for (int j = n; j > at; j--) { _src[j] = _src[j - 1]; _text[j] = _text[j - 1]; _tag[j] = _tag[j - 1]; _act[j] = _act[j - 1]; _off[j] = _off[j - 1]; }
                // A null source makes Click run the stored action instead.
                _src[at] = null; _text[at] = "Discord"; _tag[at] = "TalmeVik UI";
                _act[at] = () => Application.OpenURL(DiscordUrl); _off[at] = false; n++;
            }
            _count = n;
            // Slots 0 to 3 are changelog, EULA, log and store; the order here sets their
            // left-to-right order.
            SetLink(0, _f.m_showChangelogButton);
            SetLink(1, _f.m_showEulaButton);
            SetLink(2, _f.m_showLogButton);
            SetLink(3, _f.m_merchStoreButtonParent);
            Layout();
        }
        /// <summary>
        /// Searches the scene by name at most every 2 seconds until the button is found. Once
        /// found, its canvas group joins _vanilla, so Late fades it with the built-in menu.
        /// </summary>
        private void QuickConfig()
        {
            if (_qc || Time.unscaledTime < _qcNext) return;
            _qcNext = Time.unscaledTime + 2f;
            GameObject go = GameObject.Find("ModQuickConfigButton");
            _qc = go ? go.GetComponent<Button>() : null;
            if (_qc) _vanilla.Add(go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>());
        }
        /// <summary>
        /// Hides the slot when the object is missing or inactive or holds no Button; otherwise
        /// labels the row from the button.
        /// </summary>
        private void SetLink(int i, GameObject go)
        {
            Button b = go && go.activeInHierarchy ? go.GetComponentInChildren<Button>(true) : null;
            MenuRow row = _linkRows[i];
            _linkBtn[i] = b; row.Root.gameObject.SetActive(b != null);
            if (b) row.Set(LabelOf(b), 14f, Palette.Linen, 28f);
        }
        /// <summary>
        /// Returns true only when the layout actually changes. 1 is left, 2 is centre, and any
        /// other value is bottom-centre. Left mode swaps the glow and ornament for the wash and
        /// rule, and every row switches alignment.
        /// </summary>
        private bool Side()
        {
            int want = (int)Plugin.MainMenuLayout.Value;
            // Pre-"Layout" config files carried menu_logo=off & menu_middle=on as their
            // side choice.
            if (want == 0 && !Plugin.MenuLogo.Value && Plugin.MenuMiddle.Value) want = 2;
            if (want == _side) return false;
            _side = want;
            bool left = want == 1;
            // Left anchors the stack at mid-left, centre at the screen middle, and the default at
            // bottom-centre.
            Vector2 cw = left ? new Vector2(0f, .5f) : want == 2 ? new Vector2(.5f, .5f) : new Vector2(.5f, 0f);
            _stack.anchorMin = _stack.anchorMax = _stack.pivot = cw;
            _glow.gameObject.SetActive(!left); _wash.gameObject.SetActive(left);
            _orn.gameObject.SetActive(!left); _rule.gameObject.SetActive(left);
            for (int i = 0; i < Max; i++) _rows[i].SetLeft(left);
            return true;
        }
        private bool Cin() { return _f.m_cinematicsMenuList && _f.m_cinematicsMenuList.activeInHierarchy; }
        /// <summary>
        /// The first main-menu row is 60 units and the others 42, plus 13 for a tag line. A tagged
        /// second row is therefore 55.
        /// </summary>
        private float RowHeight(int i) { return (i == 0 && !_cin ? FirstH : RowH) + (string.IsNullOrEmpty(_tag[i]) ? 0f : 13f); }
        /// <summary>
        /// Enables the first _count rows, styles them (first row gold and larger, last row linen,
        /// the rest parchment) and stacks them from the top. Example with three untagged main rows:
        /// total = 40 + 68 + 42 + 42 + 12 = 204, and the rows get offsets 96, 54 and 12.
        /// </summary>
        private void Layout()
        {
            int n = _count;
            for (int i = 0; i < Max; i++) _rows[i].Root.gameObject.SetActive(i < n);
            for (int i = n - 1; i >= 0; i--)
            {
                bool first = i == 0 && !_cin;
                _rows[i].Set(_text[i], first ? 30f : 20f, first ? Palette.Gold : i == n - 1 ? Palette.Linen : Palette.Parchment, RowHeight(i));
                _rows[i].SetTag(_tag[i]); _rows[i].SetEnabled(!_off[i]);
            }
            float total = Top, y = Top;
            // The extra 8 adds a gap under the large first row outside cinematics mode.
            for (int i = 0; i < n; i++) total += RowHeight(i) + (i == 0 && !_cin ? 8f : 0);
            total += 12f;
            for (int i = 0; i < n; i++) { y += RowHeight(i) + (i == 0 && !_cin ? 8f : 0); _rows[i].At(0f, total - y); }
            _stack.sizeDelta = new Vector2(480f, total);
            _glow.sizeDelta = new Vector2(640f, total + 140f);
            float width = 0f, gap = 16f;
            for (int i = 0; i < _linkRows.Length; i++)
            {
                MenuRow r = _linkRows[i];
                if (r.Root.gameObject.activeSelf) width += r.Width;
            }
            int shown = 0;
            for (int i = 0; i < _linkRows.Length; i++) shown += _linkRows[i].Root.gameObject.activeSelf ? 1 : 0;
            // Centres the visible links with 16-unit gaps. With widths 60 and 80: x starts at -78,
            // the centres are -48 and 38.
            float x = -(width + gap * Mathf.Max(0, shown - 1)) * .5f;
            for (int i = 0; i < _linkRows.Length; i++)
            {
                MenuRow r = _linkRows[i];
                if (r.Root.gameObject.activeSelf) { r.At(x + r.Width * .5f, 0f); x += r.Width + gap; }
            }
        }
        /// <summary>
        /// The overlay shows only when its preference is on, the look dialog is closed and no other
        /// panel covers the menu.
        /// </summary>
        private bool Wanted() { return Prefs.MainMenu.Active && !_look.Shown && Free(); }

        /// <summary>
        /// Clones the Settings button and places it right after the original. Its name is in the
        /// Vanilla set, so Scan lists it. Does nothing if the list or the Settings button is
        /// missing.
        /// </summary>
        private void LookEntry()
        {
            if (!_f.m_menuList) return;
            Button src = null;
            Button[] all = _f.m_menuList.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].name, "Settings", StringComparison.OrdinalIgnoreCase)) { src = all[i]; break; }
            if (!src) return;

            _lookBtn = UnityEngine.Object.Instantiate(src, src.transform.parent);
            _lookBtn.name = "LanlaNia_MenuLook";
            _lookBtn.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
            // A cloned Localize retranslates itself back to "Settings" at scene start.
            MonoBehaviour[] cs = _lookBtn.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < cs.Length; i++)
                if (cs[i].GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(cs[i]);
            // A fresh event drops the listeners copied from Settings.
            _lookBtn.onClick = new Button.ButtonClickedEvent();
            _lookBtn.onClick.AddListener(() =>
            {
                // With the overlay on it opens the look dialog; otherwise a yes/no popup offers to
                // turn the overlay back on.
                if (Prefs.MainMenu.Active) { _look.Show(); return; }
                UnifiedPopup.Push(new YesNoPopup(Loc.MenuLook, Loc.MenuLookBack,
                    () => { UnifiedPopup.Pop(); Prefs.MainMenu.On.Value = true; }, UnifiedPopup.Pop, false, false));
            });
            _lookTxt = _lookBtn.GetComponentInChildren<TMP_Text>(true);
            if (_lookTxt) _lookTxt.text = Loc.MenuLook;
        }

        /// <summary>
        /// True when the main menu or cinematics list is active, no gamepad is in use and no
        /// covering panel or settings popup is open. While MenuWarm is hiding, it keeps the current
        /// shown state unless any is true.
        /// </summary>
        private bool Free(bool any = false)
        {
            FejdStartup f = _f;
            if (!f.m_mainMenu || !f.m_mainMenu.activeInHierarchy
                || (!f.m_menuList || !f.m_menuList.activeInHierarchy) && !Cin()) return false;
            if (ZInput.instance != null && ZInput.IsGamepadActive()) return false;
            if (MenuWarm.Hiding) return !any && _shown;
            if (Open(f.m_characterSelectScreen) || Open(f.m_eulaWindow ? f.m_eulaWindow.m_window : null) || Open(f.m_creditsPanel)
             || Open(f.m_startGamePanel) || Open(f.m_changeLog) || Open(f.m_createWorldPanel) || Open(f.m_serverListPanel)
             || Open(f.m_loading) || Open(f.m_connectionFailedPanel) || Open(f.m_ndaPanel)
             || Open(f.m_manageSavesMenu ? f.m_manageSavesMenu.gameObject : null)) return false;
            return !SettingsOpen();
        }
        /// <summary>
        /// Built-in buttons return null. Others get a cached owner: a fixed name for PT_-prefixed
        /// buttons, otherwise the plugin found from the listener.
        /// </summary>
        private string OwnerOf(Button b)
        {
            if (Vanilla.Contains(b.name)) return null;
            string v;
            if (_owners.TryGetValue(b, out v)) return v;
            v = b.name.StartsWith("PT_", StringComparison.Ordinal) ? "Path of Valheiman" : ByListener(b);
            _owners[b] = v;
            return v;
        }
        /// <summary>
        /// Reads the UnityEvent's private runtime call list via reflection and matches each
        /// delegate's declaring assembly to a loaded plugin's instance type. Only listeners added
        /// at runtime are examined. Any exception yields null.
        /// </summary>
        private static string ByListener(Button b)
        {
            try
            {
                System.Collections.IList calls = Traverse.Create(b.onClick).Field("m_Calls").Field("m_RuntimeCalls").GetValue<System.Collections.IList>();
                if (calls == null) return null;
                for (int i = 0; i < calls.Count; i++)
                {
                    System.Reflection.Assembly a = Traverse.Create(calls[i]).Field("Delegate").GetValue<Delegate>()?.Method.DeclaringType?.Assembly;
                    if (a == null) continue;
                    foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
                        if (info.Instance && info.Instance.GetType().Assembly == a) return info.Metadata.Name;
                }
            }
            catch { }
            return null;
        }
        private static bool Open(GameObject go) { return go && go.activeInHierarchy; }
        private bool SettingsOpen()
        {
            // Reads a private field through a Harmony field accessor.
            GameObject o = AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_settingsPopup")(_f);
            return o && o.activeInHierarchy;
        }
        /// <summary>
        /// Rebuilds the legend only when the version text, the modded flag or Loc.Stamp changes,
        /// tracked through a combined key.
        /// </summary>
        private void Legend()
        {
            string ver = _f.m_versionLabel ? _f.m_versionLabel.text : "";
            bool guests = _f.m_moddedText && _f.m_moddedText.activeSelf;
            string key = ver + (guests ? "|m" : "|") + Loc.Stamp;
            if (key == _legendKey) return;
            _legendKey = key;
            _legend.text = ver + "   ·   TalmeVik UI 1.2.8" + (guests ? "   ·   " + Loc.MenuModded : "");
        }
        /// <summary>
        /// Per update: services the changelog, ticks the look dialog, refreshes layout and rows,
        /// then fades and animates the overlay.
        /// </summary>
        public void Tick()
        {
            GameObject logo = _f.m_changeLog;
            if (logo && logo.activeInHierarchy)
            {
                if (_clClose != null && !_clClose.Root.gameObject.activeSelf) _clClose.Root.gameObject.SetActive(true);
                if (_clClose != null) _clClose.Tick(Time.unscaledDeltaTime);
                FitChangelog();
                if (ZInput.GetKeyDown(KeyCode.Escape)) _f.OnButtonShowChangelog();
            }
            _look.Tick();
            // Reapplies the label whenever something has overwritten the clone's text.
            if (_lookTxt && _lookTxt.text != Loc.MenuLook) _lookTxt.text = Loc.MenuLook;

            bool want = Wanted();
            bool moved = Side();
            // Rescans on a layout change, every half second, on becoming visible, or when the
            // cinematics mode flips.
            if (want && (moved || Time.unscaledTime >= _next || !_shown || Cin() != _cin))
            {
                _next = Time.unscaledTime + .5f;
                Scan();
            }
            // Resetting the clock replays the entrance animation on each show.
            if (want != _shown) { _shown = want; _clock = 0f; }

            float dt = Time.unscaledDeltaTime;
            float o = _shown ? 1f : 0f;
            // Fades in at 4 per second (about 0.25 s) but hides instantly.
            if (_group.alpha != o) _group.alpha = o <= 0f ? 0f : Mathf.MoveTowards(_group.alpha, o, dt * 4f);
            if (_group.blocksRaycasts != _shown) { _group.blocksRaycasts = _shown; _group.interactable = _shown; }
            // Nothing more to animate while fully hidden.
            if (_group.alpha <= 0f) return;

            _clock += dt;
            float t = Mathf.Clamp01(_clock / .35f);
            // Quadratic ease-out over 0.35 s. For example, at a clock of 0.175 the raw t of 0.5
            // becomes 0.75.
            t = 1f - (1f - t) * (1f - t);
            _stackGroup.alpha = t;
            // Slides 24 units into place, from the left in the left layout and from below
            // otherwise. At t = 0.75 the remaining offset is 6.
            _stack.anchoredPosition = _side == 1 ? new Vector2(LeftX - (1f - t) * 24f, 0f) : new Vector2(0f, (_side == 2 ? 0f : BaseY) - (1f - t) * 24f);
            Legend();
            for (int i = 0; i < _count; i++) _rows[i].Tick(dt);
            for (int i = 0; i < _linkRows.Length; i++) if (_linkRows[i].Root.gameObject.activeSelf) _linkRows[i].Tick(dt);
        }
    }
}
