/*
 * Draws its own start-game screen on top of the vanilla start-game panel: a world list for hosting
 * and a server browser for joining, shown as two pages. The constructor builds every control once,
 * hidden. Tick runs each frame. It uses Wanted to decide whether the view shows and which page.
 * Four times a second it re-reads vanilla state (Worlds, or JoinList and JoinSync, then Sync) and
 * copies labels, toggles, rows and enabled states into the mirror. Input on the mirror goes back
 * by invoking the matching vanilla button or by writing the vanilla toggle or input field, so the
 * vanilla controls stay the source of truth. While the view shows, the vanilla children are hidden
 * through their CanvasGroups, and _syncPw and _syncFilter stop mirrored text from being echoed
 * back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using RectTransform = UnityEngine.RectTransform;
using TMPro;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Host and join sessions as two pages of one screen, switched through the
    // vanilla tab handler. Every row, button and switch mirrors a live vanilla
    // control and presses it in turn.
    public sealed class StartGameView
    {
        /// <summary>
        /// Panel size in canvas units. W also sets the horizontal centre (W * 0.5 = 390) that the
        /// Top placements in JoinSync measure from.
        /// </summary>
        private const float W = 780f;
        private const float H = 604f;
        /// <summary>
        /// Distance from the left edge of the screen to the panel's left edge when the layout
        /// option docks the menu to the left; see Side.
        /// </summary>
        private const float LeftX = 120f;
        private const float PadX = 34f;
        /// <summary>
        /// Height of a world row. ListH, below, is six of these (264), so six worlds fit before the
        /// list scrolls.
        /// </summary>
        private const float RowH = 44f;
        private const float ListY = 96f;
        private const float JoinH = 40f;
        /// <summary>
        /// Top of the join list and its height. 228 / 40 gives 5.7 rows in view, so a window
        /// scrolled partway touches at most 7 rows.
        /// </summary>
        private const float JoinListY = 156f;
        private const float JoinListH = 228f;
        /// <summary>
        /// Number of pooled join rows FillJoin recycles as the list scrolls. Eight covers the at
        /// most seven rows that can be visible at once.
        /// </summary>
        private const int JoinPool = 8;
        private const float ListH = RowH * 6f;

        private readonly FejdStartup _f;
        private readonly RectTransform _root, _panel, _wPage, _jPage;
        private readonly CanvasGroup _group;
        /// <summary>
        /// Pool of world rows, grown in Worlds to the number of vanilla world buttons and never
        /// shrunk. Unused rows are only deactivated.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>(16);
        /// <summary>
        /// Paired by index with _actionSrc. Sync fills _actionSrc with the vanilla buttons, and
        /// slot i presses _actionSrc[i].
        /// </summary>
        private readonly MenuRow[] _actions = new MenuRow[5];
        private readonly Button[] _actionSrc = new Button[5];
        /// <summary>
        /// Three parallel arrays indexed 0 open server, 1 public server, 2 crossplay, as Sync
        /// assigns _toggleSrc.
        /// </summary>
        private readonly SwitchBox[] _toggles = new SwitchBox[3];
        private readonly Toggle[] _toggleSrc = new Toggle[3];
        private readonly TextMeshProUGUI[] _toggleLabel = new TextMeshProUGUI[3];
        private readonly ScrollBox _list;
        private readonly TextMeshProUGUI _pwLabel, _pwError, _empty;
        private readonly SearchBox _pw;
        private readonly CanvasGroup _pwGroup;
        private readonly GoldButton _start;
        private readonly MenuRow _tabHost, _tabJoin;
        /// <summary>
        /// CanvasGroups on every vanilla child of the start-game panel except our root and the
        /// remove dialog. Tick fades them out while the view is wanted and rebuilds the list when
        /// the child count changes.
        /// </summary>
        private readonly List<CanvasGroup> _vanilla = new List<CanvasGroup>(8);

        /// <summary>
        /// Fingerprint of the world rows from the last read. Worlds compares against it to skip
        /// rebuilding rows that have not changed.
        /// </summary>
        private string _key = "";
        /// <summary>
        /// Unscaled time of the next refresh of vanilla state. Sort sets it to 0 so the new order
        /// is applied on the next Tick.
        /// </summary>
        private float _next;
        /// <summary>
        /// Earliest unscaled time StyleVanilla may run again.
        /// </summary>
        private float _skinAt;
        /// <summary>
        /// Harmony ref to a private bool on ServerListGui. Choose sets it to true after picking a
        /// server.
        /// </summary>
        private static readonly AccessTools.FieldRef<ServerListGui, bool> ButtonsRef = AccessTools.FieldRefAccess<ServerListGui, bool>("m_buttonsOutdated");
        /// <summary>
        /// Harmony ref to the private icon set FillJoin uses for the connection-status sprite of
        /// each server.
        /// </summary>
        private static readonly AccessTools.FieldRef<ServerListGui, ConnectIcons> IconsRef = AccessTools.FieldRefAccess<ServerListGui, ConnectIcons>("m_connectIcons");
        /// <summary>
        /// The confirm dialog currently open for removing a world, or null. AskRemove opens at most
        /// one, and DropAsk closes and clears it.
        /// </summary>
        private ConfirmDialog _ask;
        /// <summary>
        /// Whether the previous Tick wanted the view. A false value forces an immediate refresh on
        /// the first frame the view appears.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Set while Sync pushes the vanilla password into _pw, so the Changed handler does not
        /// write the same text back.
        /// </summary>
        private bool _syncPw;
        /// <summary>
        /// True when the server list panel is active. It picks the join page over the world page
        /// and is set inside Wanted.
        /// </summary>
        private bool _join;
        private readonly MenuRow[] _jTabs = new MenuRow[4];
        private readonly List<JoinEntry> _jEntries = new List<JoinEntry>(8);
        private readonly JoinRows _rows = new JoinRows();
        private readonly JoinHead[] _jHeads = new JoinHead[4];
        private readonly Tb[] _jTools = new Tb[4];
        private readonly Button[] _jToolSrc = new Button[4];
        private ServerListGui _sg;
        /// <summary>
        /// _jSort is the sorted column, with -1 meaning the list's own order. _jFirst is the first
        /// row index FillJoin last drew, with -1 forcing a redraw. _jTab is the vanilla sub-tab
        /// last seen active.
        /// </summary>
        private int _jSort = -1, _jFirst = -1, _jTab = -1;
        /// <summary>
        /// _jReveal asks the next list refresh to scroll to the selected server. _jDesc is the sort
        /// direction.
        /// </summary>
        private bool _jReveal = true, _jDesc;
        private TextMeshProUGUI _jCount, _jNote;
        private ScrollBox _jList;
        /// <summary>
        /// Lazily found and cached by object name under the server list panel.
        /// </summary>
        private Transform _jBackT, _jHelpT;
        private Tb _jRefresh, _jFav, _jUp, _jDown, _jTrash;
        private SearchBox _jFilter;
        private MenuRow _jAdd, _jBack;
        private GoldButton _jJoin;
        /// <summary>
        /// Same role as _syncPw, for the server filter box.
        /// </summary>
        private bool _syncFilter;

        /// <summary>
        /// Set once the constructor has finished. Drives reads it.
        /// </summary>
        public static bool Live;
        /// <summary>
        /// When it is set and Drives is false, Tick clears it and calls
        /// ServerListGui.UpdateServerListGuiStatic once.
        /// </summary>
        public static bool Skipped;

        /// <summary>
        /// True when a view has been built, the main menu preference is active, and no gamepad is
        /// in use. It reports false whenever gamepad input takes over.
        /// </summary>
        public static bool Drives()
        {
            return Live && Prefs.MainMenu.Active && (ZInput.instance == null || !ZInput.IsGamepadActive());
        }

        /// <summary>
        /// Builds every control under a full-stretch root on the vanilla start-game panel. The root
        /// starts invisible and ignores input until Tick fades it in. Labels, positions for the
        /// join controls, and source buttons are filled later by the sync methods.
        /// </summary>
        public StartGameView(FejdStartup f)
        {
            _f = f;
            Transform parent = f.m_startGamePanel.transform;
            _root = Ui.Stretch(parent, "LanlaNia_StartGame");
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.blocksRaycasts = false;
            _group.interactable = false;
            // Centred W by H panel. Side may move it to the left later.
            _panel = Ui.Place(Ui.Node(_root, "panel"), 0.5f, 0.5f, 0f, 0f, W, H);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);
            // The two page tabs only call Tab, so switching pages goes through the vanilla
            // TabHandler. Wanted then sees which vanilla panel is active.
            _tabHost = new MenuRow(_panel, "tabHost", delegate { Tab(0); }, true);
            _tabJoin = new MenuRow(_panel, "tabJoin", delegate { Tab(1); }, true);
            _tabHost.Selected = true;
            RectTransform ornament;
            MainMenuView.Ornament(_panel, out ornament);
            ornament.anchorMin = ornament.anchorMax = ornament.pivot = new Vector2(0.5f, 1f);
            ornament.anchoredPosition = new Vector2(0f, -76f);
            _wPage = Ui.Stretch(_panel, "world");
            _jPage = Ui.Stretch(_panel, "join");
            _list = new ScrollBox(_wPage, "list", 698f, ListH, 88f);
            _list.Place(PadX, ListY, 698f, ListH);
            _empty = Ui.Text(Ui.TL(_wPage, "empty", PadX, 136f, 712f, 30f), TextStyle.Medium(16f, Palette.Linen),
                TextAlignmentOptions.Center);
            _empty.color = Palette.Rgba(169, 156, 134, 0.85f);
            for (int i = 0; i < _actions.Length; i++)
            {
                int idx = i;
                // Each action slot presses whatever vanilla button Sync last stored at the same
                // index. A slot whose button was not found presses nothing, because Press ignores
                // null.
                _actions[i] = new MenuRow(_wPage, "a" + i.ToString(), delegate { Press(_actionSrc[idx]); }, false);
            }
            TextStyle ts = TextStyle.Medium(16f, Palette.Parchment);
            for (int k = 0; k < _toggles.Length; k++)
            {
                int idx = k;
                _toggles[k] = new SwitchBox(_wPage, "t" + k.ToString(), delegate (bool v) { Flip(idx, v); });
                // Toggles stack 36 units apart from y 448, so they sit at 448, 484 and 520. Their
                // labels start at x 88, to the right of the 40-unit switch at x 34.
                Ui.Place(_toggles[k].Root, 0f, 1f, PadX, -(448f + k * 36f), 40f, 22f);
                _toggleLabel[k] = Ui.Text(Ui.TL(_wPage, "tl" + k.ToString(), 88f, 448f + k * 36f - 1f, 300f, 24f),
                    ts, TextAlignmentOptions.Left);
            }
            // Right column x. 476 + 270 = 746 = W - PadX, so the password box, its error and the
            // start button end at the same margin as the list.
            float rx = 476f;
            _pwLabel = Ui.Text(Ui.TL(_wPage, "pwl", rx, 444f, 270f, 22f), TextStyle.Medium(14f, Palette.Linen),
                TextAlignmentOptions.Left);
            _pw = new SearchBox(_wPage, "pw", 270f, null);
            _pw.Root.anchoredPosition = new Vector2(rx, -468f);
            _pw.Root.gameObject.SetActive(true);
            _pw.SetLimit(40);
            _pw.Changed += delegate (string v)
            {
                // Writes typing through to the vanilla password field, unless the change came from
                // Sync's own mirroring or the field is gone.
                if (!_syncPw && f.m_serverPassword) f.m_serverPassword.text = v ?? "";
            };
            _pwGroup = _pw.Root.gameObject.AddComponent<CanvasGroup>();
            _pwError = Ui.Text(Ui.TL(_wPage, "pwe", rx, 504f, 270f, 20f), TextStyle.Medium(13f, Palette.Blood),
                TextAlignmentOptions.Left);
            // The start button presses the vanilla start button through Press. It does nothing
            // while that button is hidden or not interactable.
            _start = new GoldButton(_wPage, "start", 270f, delegate { Press(f.m_worldStart); });
            Ui.Place(_start.Root, 0f, 1f, rx, -534f, 270f, 52f);
            BuildJoin();
            // Moving the root to the last sibling draws the mirror above the vanilla children of
            // the panel.
            _root.SetSiblingIndex(parent.childCount - 1);
            // From here Drives can report true.
            Live = true;
        }

        /// <summary>
        /// The vanilla host/join tab handler, searched including inactive children. It can be null.
        /// </summary>
        private TabHandler Tabs()
        {
            return _f.m_startGamePanel.GetComponentInChildren<TabHandler>(true);
        }

        /// <summary>
        /// Index 0 is the host page and 1 is the join page. An index past the handler's tab count
        /// is ignored.
        /// </summary>
        private void Tab(int i)
        {
            TabHandler t = Tabs();
            if (t != null && i < t.m_tabs.Count) t.SetActiveTab(i, false);
        }

        /// <summary>
        /// Invokes the click only when the button exists, is active in the hierarchy and is
        /// interactable. The mirror therefore cannot fire a vanilla button the player could not
        /// press.
        /// </summary>
        private static void Press(Button b)
        {
            if (b && b.gameObject.activeInHierarchy && b.interactable) b.onClick.Invoke();
        }

        /// <summary>
        /// Writes the vanilla toggle only when it is interactable and its value differs. A refused
        /// flip is undone on the next Sync, which resets the switch from the vanilla toggle.
        /// </summary>
        private void Flip(int i, bool v)
        {
            Toggle t = _toggleSrc[i];
            if (t && t.interactable && t.isOn != v) t.isOn = v;
        }

        /// <summary>
        /// Text of a named direct child's TMP_Text. Returns "" when the transform, the child or the
        /// text component is missing.
        /// </summary>
        private static string TextOf(Transform t, string child)
        {
            Transform c = t ? t.Find(child) : null;
            TMP_Text tx = c ? c.GetComponent<TMP_Text>() : null;
            return tx ? tx.text : "";
        }

        /// <summary>
        /// Text of the first TMP_Text under the selectable, inactive ones included. Returns "" when
        /// either is missing.
        /// </summary>
        private static string LabelOf(Selectable s)
        {
            TMP_Text t = s ? s.GetComponentInChildren<TMP_Text>(true) : null;
            return t ? t.text : "";
        }

        /// <summary>
        /// Decides whether the mirror shows and sets _join. It returns false when the start panel
        /// is hidden, a gamepad is active, or neither list panel is active. When both list panels
        /// are active, the join page wins.
        /// </summary>
        private bool Wanted()
        {
            FejdStartup f = _f;
            if (!f.m_startGamePanel || !f.m_startGamePanel.activeInHierarchy) return false;
            if (ZInput.instance != null && ZInput.IsGamepadActive()) return false;
            bool join = f.m_serverListPanel && f.m_serverListPanel.activeInHierarchy;
            bool world = f.m_worldListPanel && f.m_worldListPanel.activeInHierarchy;
            if (!join && !world) return false;
            _join = join;
            // On the join page the mirror steps aside while the vanilla add-server panel is open,
            // unless MenuDialogs drives that form.
            if (join)
            {
                ServerListGui sg = Servers();
                // vanilla draws this over the browser, a form we keep
                return sg == null || !sg.m_addServerPanel || !sg.m_addServerPanel.activeInHierarchy
                    || MenuDialogs.Drives();
            }
            // On the world page the mirror steps aside while the vanilla server options or
            // create-world panel is showing, unless MenuDialogs drives.
            if (MenuDialogs.Drives()) return true;
            return (!f.m_serverOptions || !f.m_serverOptions.gameObject.activeInHierarchy)
                && (!f.m_createWorldPanel || !f.m_createWorldPanel.activeInHierarchy);
        }

        /// <summary>
        /// Cached ServerListGui, found under the start panel including inactive objects. The Unity
        /// null check searches again if the cached one was destroyed.
        /// </summary>
        private ServerListGui Servers()
        {
            return _sg ? _sg : _sg = _f.m_startGamePanel.GetComponentInChildren<ServerListGui>(true);
        }

        /// <summary>
        /// Reads a private Button field by name through Harmony Traverse on every call, so JoinSync
        /// and the tool buttons always see the current instance.
        /// </summary>
        private static Button Field(object o, string name)
        {
            return Traverse.Create(o).Field(name).GetValue<Button>();
        }

        /// <summary>
        /// Creates the join page. Tabs, tools, filter, add and back get their positions and labels
        /// later, in JoinSync, because they depend on vanilla labels and on which vanilla buttons
        /// exist.
        /// </summary>
        private void BuildJoin()
        {
            for (int i = 0; i < _jTabs.Length; i++)
            {
                int idx = i;
                _jTabs[i] = new MenuRow(_jPage, "st" + i.ToString(), delegate { SubTab(idx); }, true);
            }
            _jCount = Ui.Text(Ui.TL(_jPage, "count", 606f, 100f, 140f, 22f), TextStyle.Medium(14f, Palette.Linen),
                TextAlignmentOptions.Right);
            _jCount.color = Palette.Rgba(169, 156, 134, 0.85f);
            _jList = new ScrollBox(_jPage, "jlist", 698f, JoinListH, 80f);
            _jList.Place(PadX, JoinListY, 698f, JoinListH);
            BuildHeads();
            _jRefresh = new Tb(_jPage, "refresh", "reset", delegate { Press(Servers()?.m_serverRefreshButton); });
            _jFav = new Tb(_jPage, "fav", "star", delegate { Press(Field(Servers(), "m_favoriteButton")); });
            _jUp = new Tb(_jPage, "up", "up", delegate { Press(Field(Servers(), "m_upButton")); });
            _jDown = new Tb(_jPage, "down", "down", delegate { Press(Field(Servers(), "m_downButton")); });
            _jTrash = new Tb(_jPage, "trash", "trash", delegate { Press(Field(Servers(), "m_removeButton")); });
            // Tool order 0 favourite, 1 up, 2 down, 3 remove must match _jToolSrc in JoinSync,
            // which hides and enables each tool from the vanilla button at the same index.
            _jTools[0] = _jFav;
            _jTools[1] = _jUp;
            _jTools[2] = _jDown;
            _jTools[3] = _jTrash;
            _jRefresh.SetLabel(null);
            foreach (Tb t in _jTools) t.SetLabel(null);
            _jFilter = new SearchBox(_jPage, "filter", 240f, "search");
            _jFilter.Root.gameObject.SetActive(true);
            _jFilter.SetLimit(40);
            // Writes the filter text through to the vanilla filter field, unless JoinSync itself
            // is mirroring it.
            _jFilter.Changed += delegate (string v)
            {
                ServerListGui sg = Servers();
                if (!_syncFilter && sg && sg.m_filterInputField)
                    sg.m_filterInputField.text = v ?? "";
            };
            _jAdd = new MenuRow(_jPage, "add", delegate { Press(Servers()?.m_addServerButton); }, false);
            _jBack = new MenuRow(_jPage, "jback", delegate { Press(JoinBack()); }, false);
            _jNote = Ui.Text(Ui.TL(_jPage, "note", PadX, 452f, 712f, 56f), TextStyle.Medium(13f, Palette.Linen),
                TextAlignmentOptions.TopLeft);
            _jNote.color = Palette.Rgba(169, 156, 134, 0.8f);
            _jNote.textWrappingMode = TextWrappingModes.Normal;
            _jJoin = new GoldButton(_jPage, "jjoin", 270f, delegate { Press(Servers()?.m_joinGameButton); });
            Ui.Place(_jJoin.Root, 0f, 1f, 476f, -534f, 270f, 52f);
        }

        /// <summary>
        /// The vanilla Back button of the server list, found once by name and then cached. It
        /// returns null if no such object exists.
        /// </summary>
        private Button JoinBack()
        {
            if (!_jBackT) _jBackT = FindDeep(_f.m_serverListPanel.transform, "Back");
            return _jBackT ? _jBackT.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Switches the vanilla server list's own sub-tab. JoinList notices the new active tab on
        /// its next run.
        /// </summary>
        private void SubTab(int i)
        {
            TabHandler th = Servers()?.m_serverListTabHandler;
            if (th != null && i < th.m_tabs.Count) th.SetActiveTab(i, false);
        }

        // Column heads: a click sorts by that column, once in each direction,
        // and the third click goes back to the list's own order.

        private void BuildHeads()
        {
            // Column x offsets match the cells in MakeJoin (48, 316, 490, and 698 - 56 - 90 =
            // 552). PadX is added because the list itself starts at PadX.
            const float CW = 698f;
            float[] nx = { 48f, 316f, 490f, CW - 56f - 90f };
            float[] nw = { 260f, 170f, 70f, 90f };
            for (int i = 0; i < _jHeads.Length; i++)
            {
                int idx = i;
                // Only the players column (index 3) is right-aligned, matching its cell in
                // MakeJoin.
                JoinHead h = new JoinHead { Right = i == 3, X = PadX + nx[i] };
                h.Root = Ui.TL(_jPage, "head" + i.ToString(), h.X, 130f, nw[i], 22f);
                // A clear image that takes raycasts gives the whole head cell a hit area for hover
                // and click.
                Ui.Img(h.Root, null, Palette.Clear).raycastTarget = true;
                RectTransform t = Ui.Place(Ui.Node(h.Root, "t"), 0f, 0.5f, 0f, 0f, nw[i], 22f);
                t.pivot = new Vector2(0f, 0.5f);
                h.Text = Ui.Text(t, TextStyle.Medium(13f, Palette.Linen),
                    h.Right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
                h.Text.textWrappingMode = TextWrappingModes.NoWrap;
                h.Arrow = Ui.Icon(h.Root, "arrow", null, Palette.Gold, 0f, 0.5f, 0f, 0f, 10f);
                h.Arrow.preserveAspect = true;
                h.Arrow.raycastTarget = false;
                UIInputHandler hit = h.Root.gameObject.AddComponent<UIInputHandler>();
                hit.m_onPointerEnter = delegate { h.Hover = true; };
                hit.m_onPointerExit = delegate { h.Hover = false; };
                hit.m_onLeftClick = delegate
                {
                    Click.Play();
                    Sort(idx);
                };
                _jHeads[i] = h;
            }
        }

        /// <summary>
        /// Cycles one column through three states. For key 0: the first click sets ascending; the
        /// second finds _jDesc equal to the start direction (false) and flips it to true; the third
        /// finds it already flipped and clears the sort. For key 3 (players) the cycle starts
        /// descending instead.
        /// </summary>
        private void Sort(int key)
        {
            bool desc = key == 3;
            if (_jSort != key) { _jSort = key; _jDesc = desc; }
            else if (_jDesc == desc) _jDesc = !desc;   // ping-pong between the two
            else { _jSort = -1; _jDesc = false; }      // then back to accepted
            _jReveal = true; // let the open row come back into the view
            _next = 0f;      // act on it now, not on the next sample
        }

        /// <summary>
        /// Lays out the head words only when the localized word changes, but updates the arrow and
        /// colours on every call. The sorted column is gold with an up or down arrow. The others
        /// are parchment on hover and dimmed otherwise.
        /// </summary>
        private void SyncHeads()
        {
            string[] words =
            {
                Loc.MenuSortName, Loc.MenuSortMods, Loc.MenuSortVersion, Loc.MenuSortPlayers
            };
            for (int i = 0; i < _jHeads.Length; i++)
            {
                JoinHead h = _jHeads[i];
                if (h.Shown != words[i])
                {
                    h.Shown = words[i];
                    h.Text.text = words[i];
                    h.Text.ForceMeshUpdate();
                    // keep the chevron right beside the word, whatever the
                    // language calls it: on the near side of a right cell,
                    // on the far side of a left one
                    float w = h.Text.preferredWidth;
                    // Example: a right-aligned cell 90 wide with a word 50 wide puts the arrow at
                    // 90 - 50 - 12 = 28. A left cell with the same word puts it at 50 + 12 = 62.
                    float ax = h.Right ? h.Root.sizeDelta.x - w - 12f : w + 12f;
                    h.Arrow.rectTransform.anchoredPosition = new Vector2(ax, 0f);
                }
                bool sorted = _jSort == i;
                h.Arrow.enabled = sorted;
                if (sorted) h.Arrow.sprite = Icons.Get(_jDesc ? "down" : "up");
                h.Text.color = sorted ? Palette.Gold
                    : (h.Hover ? Palette.Parchment : Palette.Rgba(169, 156, 134, 0.85f));
            }
        }

        /// <summary>
        /// Builds pooled join row i. Its position and its JoinRow are reassigned in FillJoin as the
        /// list scrolls. Clicking the row chooses whatever row the slot holds at that moment.
        /// </summary>
        private JoinEntry MakeJoin(int i)
        {
            const float CW = 698f;
            JoinEntry e = new JoinEntry();
            e.Root = Ui.TL(_jList.Content, "s" + i.ToString(), 0f, i * JoinH, CW, JoinH);
            e.Tint = Ui.Img(e.Root, null, Palette.Clear);
            e.Tint.raycastTarget = true;
            RectTransform barT = Ui.Place(Ui.Node(e.Root, "bar"), 0f, 0.5f, 0f, 0f, 3f, 26f);
            e.Bar = Ui.Img(barT, null, Palette.Gold);
            e.Bar.raycastTarget = false;
            Image sep = Ui.Img(Ui.Place(Ui.Node(e.Root, "sep"), 0.5f, 0f, 0f, 0f, CW - 24f, 1f), null,
                Palette.Rgba(214, 178, 110, 0.12f));
            sep.raycastTarget = false;
            // The status icon sits at x 16 and the name cell starts at 48, leaving room for the
            // icon to the left of the name.
            e.Status = Ui.Icon(e.Root, "st", null, Color.white, 0f, 0.5f, 16f, 0f, 22f);
            e.Status.preserveAspect = true;
            e.Name = Cell(e.Root, "n", 48f, 260f, TextStyle.Medium(18f, Palette.Parchment),
                TextAlignmentOptions.Left, 0f);
            e.Mods = Cell(e.Root, "m", 316f, 170f, TextStyle.Medium(14f, Palette.Linen),
                TextAlignmentOptions.Left, 0f);
            e.Mods.color = Palette.Rgba(169, 156, 134, 0.9f);
            e.Version = Cell(e.Root, "v", 490f, 70f, TextStyle.Medium(14f, Palette.Linen),
                TextAlignmentOptions.Left, 0f);
            e.Version.color = Palette.Rgba(169, 156, 134, 0.7f);
            e.Players = Cell(e.Root, "p", CW - 56f - 90f, 90f, TextStyle.Medium(15f, Palette.Parchment),
                TextAlignmentOptions.Right, 0f);
            e.Lock = Ui.Icon(e.Root, "lk", Icons.Get("lock"), Palette.Rgba(169, 156, 134, 0.85f), 1f, 0.5f, -18f, 0f, 16f);
            e.Lock.preserveAspect = true;
            UIInputHandler hit = e.Root.gameObject.AddComponent<UIInputHandler>();
            hit.m_onPointerEnter = delegate { e.Hover = true; };
            hit.m_onPointerExit = delegate { e.Hover = false; };
            hit.m_onLeftClick = delegate { Click.Play(); Choose(e.Row); };
            return e;
        }

        /// <summary>
        /// Makes the clicked server the join target on FejdStartup and then sets the ServerListGui
        /// flag. It ignores a null row, which is what an unused slot holds, and does nothing
        /// without a ServerListGui.
        /// </summary>
        private void Choose(JoinRow r)
        {
            ServerListGui sg = Servers();
            if (r == null || !sg) return;
            _f.SetServerToJoin(r.D.m_joinData);
            ButtonsRef(sg) = true;
        }

        /// <summary>
        /// One fixed-width, single-line text cell in a join row, vertically centred, with overflow
        /// cut to an ellipsis so long names keep the columns aligned.
        /// </summary>
        private static TextMeshProUGUI Cell(RectTransform parent, string name, float x, float w, TextStyle style,
            TextAlignmentOptions align, float y)
        {
            RectTransform rt = Ui.Place(Ui.Node(parent, name), 0f, 0.5f, x, y, w, JoinH);
            rt.pivot = new Vector2(0f, 0.5f);
            TextMeshProUGUI t = Ui.Text(rt, style, align);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// A row is selected when FejdStartup has a join target equal to the row's join data.
        /// </summary>
        private bool IsSelected(JoinRow r)
        {
            return _f.HasServerToJoin() && _f.GetServerToJoin().Equals(r.D.m_joinData);
        }

        /// <summary>
        /// Brings the join rows up to date. A change of vanilla sub-tab clears the sort, asks for a
        /// reveal and resets the row cache. When Refresh returns false, the content height and
        /// reveal are left alone.
        /// </summary>
        private void JoinList()
        {
            ServerListGui sg = Servers();
            if (sg == null) return;
            TabHandler th = sg.m_serverListTabHandler;
            int active = th != null ? th.GetActiveTab() : -1;
            if (active != _jTab)
            {
                _jTab = active;
                _jSort = -1;
                _jDesc = false;
                _jReveal = true;   // a tab is a new list to open onto
                _rows.Reset();
            }
            if (!_rows.Refresh(sg, _jSort, _jDesc)) return;
            List<JoinRow> rows = _rows.View;
            _jList.SetContentHeight(rows.Count * JoinH);
            // A pending reveal is consumed only once there are rows. The list scrolls to the top,
            // then to the selected server if one is in view, keeping 80 units of margin. Example:
            // selected index 7 gives the span 280 to 320.
            if (_jReveal && rows.Count > 0)
            {
                _jReveal = false;
                int at = -1;
                if (_f.HasServerToJoin())
                    for (int i = 0; i < rows.Count; i++)
                        if (IsSelected(rows[i])) { at = i; break; }
                if (at >= 0) { _jList.ScrollTop(); _jList.Reveal(at * JoinH, (at + 1) * JoinH, 80f); }
                else _jList.ScrollTop();
            }
            // Forces FillJoin to redraw every slot, since the rows behind the same indices may
            // have changed.
            _jFirst = -1;
        }

        /// <summary>
        /// Draws the pooled slots starting at the first row under the scroll offset. Example:
        /// offset 130 with JoinH 40 gives first 3, so slots show rows 3 to 10. It skips all work
        /// when first is unchanged and JoinList has not reset _jFirst.
        /// </summary>
        private void FillJoin()
        {
            List<JoinRow> rows = _rows.View;
            // The upper clamp keeps first at 0 on an empty list rather than -1.
            int first = Mathf.Clamp(Mathf.FloorToInt(_jList.Offset / JoinH), 0, Mathf.Max(0, rows.Count - 1));
            if (first == _jFirst) return;
            _jFirst = first;
            while (_jEntries.Count < JoinPool) _jEntries.Add(MakeJoin(_jEntries.Count));
            ServerListGui sg = Servers();
            // Without a ServerListGui the default icon set is used, so every status sprite is null
            // and hidden by the enabled check below.
            ConnectIcons icons = sg ? IconsRef(sg) : default(ConnectIcons);
            for (int i = 0; i < _jEntries.Count; i++)
            {
                JoinEntry e = _jEntries[i];
                int at = first + i;
                bool has = at < rows.Count;
                if (e.Root.gameObject.activeSelf != has) e.Root.gameObject.SetActive(has);
                if (!has) { e.Row = null; continue; }
                JoinRow j = rows[at];
                e.Row = j;
                // Slot positions follow the row index, not the slot index, so slots stay lined up
                // with the content as the list scrolls.
                e.Root.anchoredPosition = new Vector2(0f, -at * JoinH);
                ServerListEntryData d = j.D;
                bool refusal = d.IsUnjoinable;
                Set(e.Name, j.Name);
                // The localized modifier summary is built once per row object and cached on it,
                // because FillJoin redraws the same rows often.
                if (j.ModsText == null)
                    j.ModsText = d.m_modifiers != null && d.m_modifiers.Length > 0
                        ? Localization.instance.Localize(ServerOptionsGUI.GetWorldModifierSummary(d.m_modifiers, true, ", "))
                        : "";
                Set(e.Mods, j.ModsText);
                // An unjoinable server shows no version, players or lock. A server that is not
                // online shows no player count.
                Set(e.Version, refusal ? "" : d.m_gameVersion.ToString());
                Set(e.Players, refusal || !d.IsOnline
                        ? "" : d.m_playerCount + " / " + d.m_playerLimit);
                e.Lock.enabled = !refusal && d.IsPasswordProtected;
                // Status order: unjoinable is failed; no matchmaking data yet is trying; online is
                // success; available but not online is failed; anything else is unknown.
                e.Status.sprite = refusal ? icons.m_failed
                    : !d.HasMatchmakingData ? icons.m_trying
                    : d.IsOnline ? icons.m_success
                    : d.IsAvailable ? icons.m_failed : icons.m_unknown;
                e.Status.enabled = (bool)e.Status.sprite;
            }
        }

        /// <summary>
        /// Skips the assignment when the text is already the same.
        /// </summary>
        private static void Set(TextMeshProUGUI t, string v)
        {
            if (t.text != v) t.text = v;
        }

        /// <summary>
        /// Copies the vanilla server list's tabs, count, filter, tool buttons, add, back, help text
        /// and join button into the join page, and places them.
        /// </summary>
        private void JoinSync()
        {
            ServerListGui sg = Servers();
            if (sg == null) return;
            TabHandler th = sg.m_serverListTabHandler;
            int count = th != null ? th.m_tabs.Count : 0;
            int active = th != null ? th.GetActiveTab() : -1;
            // centered over the panel, sized to what the tabs say
            float gap = 20f, tw = 0f;
            for (int i = 0; i < _jTabs.Length; i++)
            {
                // A tab slot shows only when the vanilla handler has that tab and the tab has a
                // button. Extra slots of the four stay hidden.
                bool has = i < count && (bool)th.m_tabs[i].m_button;
                _jTabs[i].Root.gameObject.SetActive(has);
                if (!has) continue;
                _jTabs[i].Selected = i == active;
                _jTabs[i].Set(LabelOf(th.m_tabs[i].m_button), 16f, Palette.Parchment, 36f, 2f);
                tw += _jTabs[i].Width + gap;
            }
            float tx = -(tw - gap) * 0.5f;
            for (int i = 0; i < _jTabs.Length; i++)
                if (_jTabs[i].Root.gameObject.activeSelf)
                {
                    Top(_jTabs[i], tx + _jTabs[i].Width * 0.5f, 92f);
                    tx += _jTabs[i].Width + gap;
                }
            _jCount.text = sg.m_serverCount ? sg.m_serverCount.text : "";
            SyncHeads();
            // The tool row runs left to right at y 396: refresh at x 34, the filter 46 later at
            // 80, then the visible tools from 334 (80 + 254), each 44 apart.
            float cy = 396f, cx = PadX;
            Place(_jRefresh.Root, cx, cy);
            cx += 46f;
            _jFilter.Root.anchorMin = _jFilter.Root.anchorMax = _jFilter.Root.pivot = new Vector2(0f, 1f);
            _jFilter.Root.anchoredPosition = new Vector2(cx, -cy - 2f);
            // The filter placeholder is taken from the vanilla field, so it follows the game's
            // localization.
            TMP_Text fp = sg.m_filterInputField ? sg.m_filterInputField.placeholder as TMP_Text : null;
            _jFilter.SetPlaceholder(fp ? fp.text : "");
            // Mirrors the vanilla filter into our box only while the player is not typing in it,
            // with _syncFilter guarding the write-back.
            if (sg.m_filterInputField && !_jFilter.Focused
                && _jFilter.Text != sg.m_filterInputField.text)
            {
                _syncFilter = true;
                _jFilter.SetText(sg.m_filterInputField.text);
                _syncFilter = false;
            }
            cx += 254f;
            Button fav = Field(sg, "m_favoriteButton"), up = Field(sg, "m_upButton");
            Button down = Field(sg, "m_downButton"), del = Field(sg, "m_removeButton");
            _jToolSrc[0] = fav; _jToolSrc[1] = up; _jToolSrc[2] = down; _jToolSrc[3] = del;
            Button[] src = _jToolSrc;
            Tb[] tools = _jTools;
            for (int i = 0; i < tools.Length; i++)
            {
                bool has = src[i] && src[i].gameObject.activeInHierarchy
                    && (_jSort < 0 || i == 0 || i == 3);
                tools[i].Root.gameObject.SetActive(has);
                if (!has) continue;
                tools[i].SetEnabled(src[i].interactable);
                Place(tools[i].Root, cx, cy);
                cx += 44f;
            }
            _jRefresh.SetEnabled(
                (bool)sg.m_serverRefreshButton && sg.m_serverRefreshButton.interactable);
            Button add = sg.m_addServerButton;
            // The add row shows only when the vanilla add-server button exists and follows its
            // label and interactable state.
            _jAdd.Root.gameObject.SetActive(add);
            if (add)
            {
                _jAdd.Set(LabelOf(add), 16f, Palette.Parchment, 38f, 2f);
                _jAdd.SetEnabled(add.interactable);
                // right-aligned to the list's right edge
                Top(_jAdd, W * 0.5f - 34f - _jAdd.Width * 0.5f, cy - 1f);
            }
            // The note under the list shows the text of the "Text" child of the vanilla "Server
            // help" object, or nothing if that is missing.
            if (!_jHelpT) _jHelpT = FindDeep(_f.m_serverListPanel.transform, "Server help");
            Transform ht = _jHelpT, hv = ht ? ht.Find("Text") : null;
            TMP_Text hx = hv ? hv.GetComponent<TMP_Text>() : null;
            _jNote.text = hx ? hx.text : "";
            Button back = JoinBack();
            _jBack.Root.gameObject.SetActive(back);
            if (back)
            {
                _jBack.Set(LabelOf(back), 17f, Palette.Linen, JoinH, 2f);
                // Places the back row with its left edge at PadX, since Top measures x from the
                // panel centre.
                Top(_jBack, -W * 0.5f + PadX + _jBack.Width * 0.5f, 540f);
            }
            // The join button takes its label and enabled state from the vanilla join button. When
            // that button is missing, the mirror keeps its last state.
            Button jj = sg.m_joinGameButton;
            if (jj)
            {
                _jJoin.SetLabel(LabelOf(jj));
                _jJoin.SetEnabled(jj.interactable);
            }
        }

        /// <summary>
        /// Top-left anchor and pivot, with y given downward from the top edge.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Builds world row i. Its source button, texts and badge are filled in Worlds. A click
        /// presses that vanilla row button, which selects the world in vanilla.
        /// </summary>
        private Entry Make(int i)
        {
            Entry e = new Entry();
            e.Root = Ui.TL(_list.Content, "w" + i.ToString(), 0f, i * RowH, 698f, RowH);
            e.Tint = Ui.Img(e.Root, null, Palette.Clear);
            e.Tint.raycastTarget = true;
            RectTransform barT = Ui.Place(Ui.Node(e.Root, "bar"), 0f, 0.5f, 0f, 0f, 3f, 30f);
            e.Bar = Ui.Img(barT, null, Palette.Gold);
            e.Bar.raycastTarget = false;
            Image sep = Ui.Img(Ui.Place(Ui.Node(e.Root, "sep"), 0.5f, 0f, 0f, 0f, 698f - 26f, 1f), null,
                Palette.Rgba(214, 178, 110, 0.12f));
            sep.raycastTarget = false;
            TextStyle name = TextStyle.Medium(19f, Palette.Parchment);
            e.Name = Ui.Text(Ui.Place(Ui.Node(e.Root, "n"), 0f, 0.5f, 18f, 0f, 300f, RowH), name,
                TextAlignmentOptions.Left);
            e.Name.rectTransform.pivot = new Vector2(0f, 0.5f);
            e.Mods = Ui.Text(Ui.Place(Ui.Node(e.Root, "m"), 0f, 0.5f, 330f, 0f, 200f, RowH),
                TextStyle.Medium(14f, Palette.Linen), TextAlignmentOptions.Left);
            e.Mods.rectTransform.pivot = new Vector2(0f, 0.5f);
            e.Mods.color = Palette.Rgba(169, 156, 134, 0.9f);
            // Seed is right-aligned 64 units in from the row's right edge, leaving room for the
            // source badge at -28.
            e.Seed = Ui.Text(Ui.Place(Ui.Node(e.Root, "s"), 1f, 0.5f, -64f, 0f, 150f, RowH),
                TextStyle.Medium(14f, Palette.Linen), TextAlignmentOptions.Right);
            e.Seed.rectTransform.pivot = new Vector2(1f, 0.5f);
            e.Seed.color = Palette.Rgba(169, 156, 134, 0.7f);
            e.Source = Ui.Icon(e.Root, "src", null, Palette.Rgba(169, 156, 134, 0.8f), 1f, 0.5f, -28f, 0f, 22f);
            e.Source.preserveAspect = true;
            UIInputHandler hit = e.Root.gameObject.AddComponent<UIInputHandler>();
            hit.m_onPointerEnter = delegate { e.Hover = true; };
            hit.m_onPointerExit = delegate { e.Hover = false; };
            hit.m_onLeftClick = delegate { Click.Play(); Press(e.Src); };
            return e;
        }

        /// <summary>
        /// Reads the vanilla world buttons under m_worldListRoot and copies them into pooled rows.
        /// Only active children that have a Button count.
        /// </summary>
        private void Worlds()
        {
            RectTransform content = _f.m_worldListRoot;
            List<Transform> live = new List<Transform>(8);
            for (int i = 0; i < content.childCount; i++)
            {
                Transform ch = content.GetChild(i);
                if (ch.gameObject.activeSelf && ch.GetComponent<Button>()) live.Add(ch);
            }
            // read the buttons top to bottom, by where they stand
            live.Sort((a, b) => ((RectTransform)b).anchoredPosition.y.CompareTo(
                ((RectTransform)a).anchoredPosition.y));
            StringBuilder sb = new StringBuilder(128);
            for (int i = 0; i < live.Count; i++)
            {
                Transform ch = live[i], selMark = ch.Find("selected");
                // The fingerprint holds name, modifiers, seed and the selected flag of every row,
                // so a change of selection alone also triggers a rebuild.
                sb.Append(TextOf(ch, "name")).Append('|').Append(TextOf(ch, "modifiers")).Append('|')
                  .Append(TextOf(ch, "seed")).Append('|')
                  .Append(selMark && selMark.gameObject.activeSelf ? '1' : '0').Append(';');
            }
            string key = sb.ToString();
            // Skips the rebuild when nothing changed and the pool already has enough rows.
            if (key == _key && _entries.Count >= live.Count) return;
            _key = key;
            while (_entries.Count < live.Count) _entries.Add(Make(_entries.Count));
            int selected = -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                bool has = i < live.Count;
                e.Root.gameObject.SetActive(has);
                if (!has) continue;
                Transform ch = live[i], selMark = ch.Find("selected");
                e.Src = ch.GetComponent<Button>();
                e.Name.text = TextOf(ch, "name");
                e.Mods.text = TextOf(ch, "modifiers");
                e.Seed.text = TextOf(ch, "seed");
                e.On = selMark && selMark.gameObject.activeSelf;
                // The source badge the game keeps in the row: the vanilla
                // cloud or local glyph, picked by whichever is showing
                Transform cloud = ch.Find("source_cloud"), local = ch.Find("source_local");
                Transform shown = cloud && cloud.gameObject.activeSelf ? cloud
                    : (local && local.gameObject.activeSelf ? local : null);
                Image badge = shown ? shown.GetComponent<Image>() : null;
                e.Source.gameObject.SetActive(badge != null);
                if (badge) e.Source.sprite = badge.sprite;
                if (e.On) selected = i;
            }
            _list.SetContentHeight(live.Count * RowH);
            // Scrolls the selected world into view with no extra margin. Example: index 8 spans
            // 352 to 396.
            if (selected >= 0) _list.Reveal(selected * RowH, (selected + 1) * RowH, 0f);
            _empty.gameObject.SetActive(live.Count == 0);
            _empty.text = live.Count == 0 ? Loc.MenuNoWorlds : "";
        }

        /// <summary>
        /// Copies the host-page state from vanilla: page tab labels, the action buttons, the three
        /// server toggles, the password field and its error, and the start button. It runs after
        /// Worlds, or after the join refresh, on every timed refresh.
        /// </summary>
        private void Sync()
        {
            FejdStartup f = _f;
            // the page names are the vanilla tab buttons', centered side by side
            TabHandler th = Tabs();
            _tabHost.Set(th != null && th.m_tabs.Count > 0 ? LabelOf(th.m_tabs[0].m_button) : "",
                22f, Palette.Parchment, RowH);
            _tabJoin.Set(th != null && th.m_tabs.Count > 1 ? LabelOf(th.m_tabs[1].m_button) : "",
                22f, Palette.Parchment, RowH);
            _tabHost.Selected = !_join;
            _tabJoin.Selected = _join;
            // Same centring as the join tabs, with gap 28. Example: widths 120 and 100 give tx =
            // -124 and centres -64 and 74.
            float thost = _tabHost.Width, tjoin = _tabJoin.Width, gap = 28f;
            float tx = -(thost + tjoin + gap) * 0.5f;
            Top(_tabHost, tx + thost * 0.5f, 22f);
            Top(_tabJoin, tx + thost + gap + tjoin * 0.5f, 22f);
            // the buttons are live vanilla ones, found by their object names;
            // the set is centered from the buttons' own widths
            string[] names = { "New world", "Remove", "ManageSaves", "Server Options", "Back" };
            Transform list = f.m_worldListPanel.transform;
            float rowW = 0f;
            for (int i = 0; i < _actions.Length; i++)
            {
                // Server Options comes straight from FejdStartup. The others are looked up by
                // object name under the world list panel first and then anywhere under the start
                // panel.
                Button b = names[i] == "Server Options"
                    ? f.m_serverOptionsButton
                    : ((list.Find(names[i]))?.GetComponent<Button>()
                        ?? (FindDeep(f.m_startGamePanel.transform, names[i]))?.GetComponent<Button>());
                _actionSrc[i] = b;
                string label = b ? LabelOf(b) : "";
                // The last action, Back, uses Linen while the others use Parchment, so it reads as
                // a different kind of action.
                _actions[i].Set(label, 16f, i == _actions.Length - 1 ? Palette.Linen : Palette.Parchment, 40f, 2f);
                _actions[i].Root.gameObject.SetActive(b != null);
                // A slot with no button stays enabled, but it is hidden by the line above.
                _actions[i].SetEnabled(b == null || b.interactable);
                rowW += b != null ? _actions[i].Width : 0f;
            }
            float gap2 = 14f;
            float sx = -(rowW + gap2 * (_actions.Length - 1)) * 0.5f;
            for (int i = 0; i < _actions.Length; i++)
                if (_actions[i].Root.gameObject.activeSelf)
                {
                    Top(_actions[i], sx + _actions[i].Width * 0.5f, 372f);
                    sx += _actions[i].Width + gap2;
                }
            _toggleSrc[0] = f.m_openServerToggle;
            _toggleSrc[1] = f.m_publicServerToggle;
            _toggleSrc[2] = f.m_crossplayServerToggle;
            for (int i = 0; i < _toggles.Length; i++)
            {
                Toggle t = _toggleSrc[i];
                _toggleLabel[i].text = t ? LabelOf(t) : "";
                _toggles[i].Root.gameObject.SetActive(t != null);
                if (t == null) continue;
                _toggles[i].Set(t.isOn, false);
                _toggles[i].SetEnabled(t.interactable);
                bool dim = !t.interactable;
                _toggleLabel[i].color = dim ? Palette.Rgba(169, 156, 134, 0.55f) : Palette.Parchment;
            }
            GUIFramework.GuiInputField pw = f.m_serverPassword;
            if (pw)
            {
                // The password caption is the "Text" sibling of the vanilla input field, read
                // through the field's parent.
                Transform self = pw.transform.parent;
                Transform lv = self ? self.Find("Text") : null;
                TMP_Text lx = lv ? lv.GetComponent<TMP_Text>() : null;
                _pwLabel.text = lx ? lx.text : "";
                TMP_Text ph = pw.placeholder as TMP_Text;
                _pw.SetPlaceholder(ph ? ph.text : "");
                // A non-interactable vanilla password field dims our box to 0.4 alpha and stops it
                // taking input.
                _pwGroup.alpha = pw.interactable ? 1f : 0.4f;
                _pwGroup.blocksRaycasts = pw.interactable;
                _pwGroup.interactable = pw.interactable;
                // mirror, don't fight: never write a value the user is typing
                if (!_pw.Focused && _pw.Text != pw.text)
                {
                    _syncPw = true;
                    _pw.SetText(pw.text);
                    _syncPw = false;
                }
            }
            TMP_Text err = f.m_passwordError;
            // The error text shows only while the vanilla error label is active.
            _pwError.text = err && err.gameObject.activeInHierarchy ? err.text : "";
            Button start = f.m_worldStart;
            if (start)
            {
                string label = LabelOf(start);
                _start.SetLabel(label);
                _start.SetEnabled(start.interactable);
            }
        }

        /// <summary>
        /// Centre-top anchor and pivot, so x is measured from the panel centre and y downward from
        /// the top.
        /// </summary>
        private static void Top(MenuRow r, float x, float y)
        {
            r.Root.anchorMin = r.Root.anchorMax = r.Root.pivot = new Vector2(0.5f, 1f);
            r.Root.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Returns the first transform with that exact name under root, inactive ones and root
        /// itself included, or null when there is none.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i].name == name) return all[i];
            return null;
        }

        /// <summary>
        /// Re-applies the vanilla skin at most twice a second, and only while the start panel is
        /// active. This covers vanilla objects that appear after the view was built.
        /// </summary>
        private void StyleVanilla()
        {
            if (Time.unscaledTime < _skinAt) return;
            if (!_f.m_startGamePanel.activeInHierarchy) return;
            _skinAt = Time.unscaledTime + 0.5f;
            VanillaSkin.Apply(_f.m_startGamePanel.transform);
            // the remove dialog and the create-world panel get the same skin
            if (_f.m_removeWorldDialog) VanillaSkin.Apply(_f.m_removeWorldDialog.transform);
            if (_f.m_createWorldPanel) VanillaSkin.Apply(_f.m_createWorldPanel.transform);
        }

        /// <summary>
        /// Opens at most one confirm dialog for removing a world. The prompt is the first visible
        /// non-empty text in the vanilla dialog that is neither on a button nor the world name,
        /// with a localized fallback.
        /// </summary>
        private void AskRemove()
        {
            if (_ask != null) return;
            Transform dialog = _f.m_removeWorldDialog.transform;
            string title = _f.m_removeWorldName ? _f.m_removeWorldName.text : "";
            string confirm = null;
            TMP_Text[] texts = dialog.GetComponentsInChildren<TMP_Text>(false);
            for (int i = 0; i < texts.Length && confirm == null; i++)
            {
                TMP_Text t = texts[i];
                if (t.GetComponentInParent<Button>()) continue;
                if (t.text == title || string.IsNullOrEmpty(t.text.Trim())) continue;
                confirm = t.text.Trim();
            }
            FejdStartup f = _f;
            _ask = Dialogs.Confirm(confirm ?? Localization.instance.Localize("$menu_removeworld"), title,
                delegate { if (f && f.m_removeWorldDialog.activeInHierarchy) f.OnButtonRemoveWorldYes(); },
                delegate { if (f && f.m_removeWorldDialog.activeInHierarchy) f.OnButtonRemoveWorldNo(); });
        }

        /// <summary>
        /// Closes our confirm if it is still open and forgets it, so AskRemove can open a fresh one
        /// later.
        /// </summary>
        private void DropAsk()
        {
            if (_ask == null) return;
            if (_ask.IsOpen) _ask.Close();
            _ask = null;
        }

        /// <summary>
        /// Null until the first Side call, which forces the first layout to be applied.
        /// </summary>
        private bool? _leftState;
        /// <summary>
        /// Re-anchors the panel only when the layout option changes. Left puts the panel's left
        /// edge LeftX from the left; otherwise the panel is centred.
        /// </summary>
        private void Side()
        {
            bool left = Plugin.MainMenuLayout.Value == Plugin.MenuSide.Left;
            if (left == _leftState) return;
            _leftState = left;
            Vector2 corner = left ? new Vector2(0f, 0.5f) : new Vector2(0.5f, 0.5f);
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = corner;
            _panel.anchoredPosition = new Vector2(left ? LeftX : 0f, 0f);
        }

        /// <summary>
        /// Per-frame driver. It applies skin and side, decides visibility, refreshes from vanilla
        /// on a timer, swaps pages, fades the group, hands the remove dialog over, hides the
        /// vanilla children, then animates the controls of the visible page.
        /// </summary>
        public void Tick()
        {
            StyleVanilla();
            Side();
            bool want = Wanted();
            if (Skipped && !Drives())
            {
                Skipped = false;
                ServerListGui.UpdateServerListGuiStatic();
            }
            // refresh at once on the frame we appear, then four times a second
            if (want && (Time.unscaledTime >= _next || !_shown))
            {
                // Refresh order matters: the join rows are rebuilt before JoinSync, which reads
                // _jSort to decide which tools show, and Sync runs last on either page.
                _next = Time.unscaledTime + 0.25f;
                if (_join) { JoinList(); JoinSync(); }
                else Worlds();
                Sync();
            }
            if (_wPage.gameObject.activeSelf == _join) _wPage.gameObject.SetActive(!_join);
            if (_jPage.gameObject.activeSelf != _join) _jPage.gameObject.SetActive(_join);
            _shown = want;
            float dt = Time.unscaledDeltaTime;
            // The view fades in at 5 alpha per second (0 to 1 in 0.2 s) and drops straight to 0
            // when hidden. Behind a MenuDialogs dialog it settles at 0.12.
            float covered = want ? (MenuDialogs.Covered ? 0.12f : 1f) : 0f;
            if (_group.alpha != covered) _group.alpha = covered <= 0f
                ? 0f : Mathf.MoveTowards(_group.alpha, covered, dt * 5f);
            Transform parent = _f.m_startGamePanel.transform;
            Transform dialog = _f.m_removeWorldDialog ? _f.m_removeWorldDialog.transform : null;
            // Climbs from the remove dialog to its ancestor that is a direct child of the start
            // panel. The result is null when the dialog is not under that panel.
            for (; dialog && dialog.parent != parent; dialog = dialog.parent) { }
            bool remove = dialog && _f.m_removeWorldDialog.activeInHierarchy;
            // The mirror takes input only when shown, with no remove dialog up and no menu dialog
            // covering it.
            bool drives = want && !remove && !MenuDialogs.Covered;
            if (_group.blocksRaycasts != drives)
            {
                _group.blocksRaycasts = drives;
                _group.interactable = drives;
            }
            if (remove)
            {
                // The remove dialog is raised above our root so the vanilla one, when it is used,
                // draws on top.
                if (dialog.GetSiblingIndex() != parent.childCount - 1) dialog.SetAsLastSibling();
                bool ours = want && Plugin.Styled && Prefs.Dialogs.Active;
                CanvasGroup rv = dialog.GetComponent<CanvasGroup>();
                if (ours && !rv) rv = dialog.gameObject.AddComponent<CanvasGroup>();
                float rvAlpha = ours ? 0f : 1f;
                // When our dialog style is in use, the vanilla dialog is made invisible and stops
                // taking raycasts, and our confirm is opened instead. Otherwise it is restored.
                if (rv && (rv.alpha != rvAlpha || rv.blocksRaycasts == ours))
                {
                    rv.alpha = rvAlpha;
                    rv.blocksRaycasts = !ours;
                }
                if (ours) AskRemove(); else DropAsk();
            }
            else DropAsk();
            // The expected count is the panel's children minus our root, and minus the dialog's
            // branch when there is one. Any mismatch rebuilds the list so new vanilla children are
            // hidden too.
            if (_vanilla.Count == 0 || _vanilla.Count != _f.m_startGamePanel.transform.childCount
                - (dialog ? 2 : 1))
            {
                _vanilla.Clear();
                Transform card = _f.m_startGamePanel.transform;
                for (int i = 0; i < card.childCount; i++)
                {
                    Transform child = card.GetChild(i);
                    if (child == _root || child == dialog) continue;
                    _vanilla.Add(child.GetComponent<CanvasGroup>()
                        ?? child.gameObject.AddComponent<CanvasGroup>());
                }
            }
            // While the view is wanted, every vanilla child is transparent and ignores raycasts.
            // Once the view is no longer wanted, they return to full alpha and take raycasts
            // again.
            float a = want ? 0f : 1f;
            for (int i = 0; i < _vanilla.Count; i++)
            {
                CanvasGroup g = _vanilla[i];
                if (!g) continue;
                if (g.alpha != a) g.alpha = a;
                if (g.blocksRaycasts == want) g.blocksRaycasts = !want;
            }
            // Nothing below runs while the view is hidden. Hover and selection styling only
            // matters on screen.
            if (!want) return;
            _tabHost.Tick(dt);
            _tabJoin.Tick(dt);
            if (_join)
            {
                for (int i = 0; i < _jTabs.Length; i++)
                    if (_jTabs[i].Root.gameObject.activeSelf) _jTabs[i].Tick(dt);
                _jAdd.Tick(dt);
                _jBack.Tick(dt);
                _jList.Tick(_panel);
                _jFilter.Tick(true);
                // FillJoin runs every frame, not on the refresh timer, so the recycled slots
                // follow scrolling without lag.
                FillJoin();
                for (int i = 0; i < _jEntries.Count; i++)
                {
                    JoinEntry e = _jEntries[i];
                    if (!e.Root.gameObject.activeSelf) continue;
                    // Selection is read from FejdStartup each frame, so a pick made through
                    // vanilla shows at once.
                    e.On = e.Row != null && IsSelected(e.Row);
                    // Selected rows get a 0.12 gold tint, a bar and a gold name. Hovered rows get
                    // 0.06 and Linen.
                    float fill = e.On ? 0.12f : (e.Hover ? 0.06f : 0f);
                    e.Tint.color = new Color(0.85f, 0.72f, 0.43f, fill);
                    e.Bar.enabled = e.On;
                    e.Name.color = e.On ? Palette.Gold : (e.Hover ? Palette.Linen : Palette.Parchment);
                }
                return;
            }
            for (int i = 0; i < _actions.Length; i++) _actions[i].Tick(dt);
            for (int i = 0; i < _toggles.Length; i++) _toggles[i].Tick();
            _list.Tick(_panel);
            _pw.Tick(true);
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (!e.Root.gameObject.activeSelf) continue;
                // Same styling as the join rows. Here e.On comes from the vanilla selected marker
                // read in Worlds.
                float fill = e.On ? 0.12f : (e.Hover ? 0.06f : 0f);
                e.Tint.color = new Color(0.85f, 0.72f, 0.43f, fill);
                e.Bar.enabled = e.On;
                e.Name.color = e.On ? Palette.Gold : (e.Hover ? Palette.Linen : Palette.Parchment);
            }
        }

        /// <summary>
        /// One sortable column head. Shown is the localized word last laid out, so SyncHeads
        /// relayouts only when it changes. Right marks the right-aligned players column.
        /// </summary>
        private sealed class JoinHead
        {
            public RectTransform Root;
            public TextMeshProUGUI Text;
            public Image Arrow;
            public string Shown;
            public bool Hover;
            public bool Right;
            public float X;
        }

        /// <summary>
        /// One pooled join slot. Row is the server it currently shows and is null while the slot is
        /// beyond the list end.
        /// </summary>
        private sealed class JoinEntry
        {
            public RectTransform Root;
            public TextMeshProUGUI Name, Mods, Version, Players;
            public Image Status, Lock;
            public Image Bar, Tint;
            public bool Hover, On;
            public JoinRow Row;
        }

        /// <summary>
        /// One pooled world row. Src is the vanilla world button it mirrors, and clicking the row
        /// presses that button.
        /// </summary>
        private sealed class Entry
        {
            public RectTransform Root;
            public TextMeshProUGUI Name, Mods, Seed;
            public Image Source;
            public Image Bar, Tint;
            public bool Hover, On;
            public Button Src;
        }
    }
}
