/*
 * Shows a settings window that lists each loaded BepInEx plugin with configuration entries in a
 * searchable sidebar and, for the selected plugin, a page of rows whose editor is chosen from the
 * entry's type and acceptable values. Update drives everything each frame: the open key and
 * Escape, Ctrl+wheel scaling, the dialog animation, growing the selected page within a time
 * budget, and re-reading every row from its entry every 0.4 seconds. Opening calls Collect when
 * the loader's plugin count has changed, then BuildSide, which picks a plugin; Select builds its
 * page lazily through Grow and places rows through Layout. Every edit goes through Apply onto the
 * entry's BoxedValue, and Sync then redraws the row from the entry, so the entry decides what is
 * shown. When Configuration Manager is present, a Harmony prefix on its DisplayingWindow setter
 * either lets its window open or turns its toggle into a toggle of this window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // The mod settings window.
    //
    // Configuration Manager does the same job. When it is installed, the player
    // chooses in Settings > Mods which of the two windows answers.
    //
    // Two properties matter more than the rest:
    //   - a window that has merely been closed costs nothing, so it is built on
    //     first use and every change to it is a visibility flip;
    //   - the tree is read when it is opened, not when it was last asked for, so a
    //     plugin that appeared later is here and one that left is not.
    //
    // Widgets follow the value they display. A field keeps what is written only for
    // as long as it is focused: the value can change behind the player's back, and a
    // box that kept old text would show a value that is no longer there.
    public sealed class ModsView : MonoBehaviour
    {
        /// <summary>
        /// Dialog size in units before the host is scaled in Update; the sidebar, list and row
        /// widths below are all derived from it.
        /// </summary>
        const float W = 1100f, H = 760f;
        const float SideW = 270f, SideGap = 26f, ItemH = 46f;
        const float RowPad = 12f;
        /// <summary>
        /// EdW is the editor column on the right of each row, ResetW the square reset button, HeadH
        /// the height Layout reserves for a section header, and MinRowH the floor for a measured
        /// row.
        /// </summary>
        const float EdW = 300f, ResetW = 26f, HeadH = 44f, MinRowH = 46f;

        // What a burst of rows is allowed to cost before the rest waits for the
        // next frame.
        const double BudgetMs = 2.5;

        /// <summary>
        /// The single instance made by Create; the static accessors below read through it and
        /// report false or null until it exists.
        /// </summary>
        static ModsView _i;
        /// <summary>
        /// Stays true on the frame the window closed and the one after: closed at frame 100, it
        /// still reads true at frame 101 and false at 102. While prewarming it reads false although
        /// _open is set.
        /// </summary>
        public static bool Open => _i && !_i._warming && (_i._open || Time.frameCount - _i._closedFrame <= 1);
        /// <summary>
        /// True while a key row is waiting for the player to strike a key.
        /// </summary>
        public static bool Capturing => _i && _i._capture != null;
        public static ModsView Instance => _i;
        public int PluginCount => _items.Count;
        public string Selected => _sel == null ? null : _sel.Info.Metadata.GUID;
        /// <summary>
        /// True while Grow is still spreading the selected plugin's rows over later frames.
        /// </summary>
        public bool Loading => _sel != null && _sel.Built < _sel.Entries.Count;
        public RectTransform Panel => _dlg.Panel;
        /// <summary>
        /// Counts only rows already built and left visible by Layout for the current search; Finish
        /// builds the rest first when a full count is needed.
        /// </summary>
        public int RowCount
        {
            get
            {
                if (_sel == null) return 0;
                int n = 0;
                for (int i = 0; i < _sel.Rows.Count; i++) if (_sel.Rows[i].Visible) n++;
                return n;
            }
        }

        /// <summary>
        /// One Item per plugin with at least one listable entry, in name order; Collect throws the
        /// whole list away and rebuilds it.
        /// </summary>
        readonly List<Item> _items = new List<Item>(32);
        /// <summary>
        /// Reused by every Grow call to measure the frame budget.
        /// </summary>
        readonly Stopwatch _clock = new Stopwatch();

        /// <summary>
        /// The container that Update scales, so the dialog keeps its W by H layout at any scale.
        /// </summary>
        RectTransform _host;
        /// <summary>
        /// Added only by Prewarm, to keep the host invisible and unclickable while it is warmed.
        /// </summary>
        CanvasGroup _hostGroup;
        /// <summary>Frames left before a prewarmed, invisible window is closed again.</summary>
        int _warm;
        /// <summary>
        /// _warmed lets Prewarm run once per instance; _warming lasts from Prewarm until the dialog
        /// has finished hiding again.
        /// </summary>
        bool _warmed;
        bool _warming;
        Dialog _dlg;
        SearchBox _search;
        ScrollBox _side, _list;
        TextMeshProUGUI _title, _meta, _empty, _hint;

        /// <summary>
        /// _sel is the plugin whose page is shown; _selGuid outlives Collect, so the same plugin is
        /// picked again after the tree is rebuilt.
        /// </summary>
        Item _sel;
        string _selGuid;
        /// <summary>
        /// _paused records that this window paused the game, so closing unpauses only a pause it
        /// made itself.
        /// </summary>
        bool _open, _paused;
        /// <summary>
        /// Last applied screen size and scale; the host transform is written only when either
        /// changes.
        /// </summary>
        Vector2 _size;
        /// <summary>
        /// Unscaled seconds left until every row is compared with its entry again.
        /// </summary>
        float _scale, _refresh;
        /// <summary>
        /// While set, the open key and Escape are not handled as toggles, and Sync leaves this
        /// row's prompt text alone.
        /// </summary>
        Row _capture;
        /// <summary>
        /// Trimmed, lower-cased search text; empty matches everything.
        /// </summary>
        string _term = "";
        /// <summary>
        /// Loc.Stamp at the last Relocalize; a different stamp triggers another one.
        /// </summary>
        string _lang;
        /// <summary>
        /// Starting at -10 keeps the frame arithmetic in Open and CmPrefix from treating the first
        /// frames as just toggled; a plugin count of -1 can never match, so the first opening
        /// always runs Collect.
        /// </summary>
        int _closedFrame = -10, _toggleFrame = -10, _pluginCount = -1;
        /// <summary>
        /// Set in Build from the dialog's inner width; _rowW is the list less RowPad on each side.
        /// </summary>
        float _listW, _rowW;
        /// <summary>
        /// After a failed Build, Ready stops retrying for the rest of the session.
        /// </summary>
        bool _built, _failed;

        // ----- Configuration Manager -----------------------------------------

        // When Configuration Manager is installed, the player may use its window instead.
        const string CmGuid = "com.bepis.bepinex.configurationmanager";
        /// <summary>
        /// Both resolved once by CmPresent and kept for the session.
        /// </summary>
        static PropertyInfo _cmProp;
        static object _cm;
        /// <summary>
        /// _cmChecked makes the lookup one-shot; _cmPatched makes the Harmony patch one-shot.
        /// </summary>
        static bool _cmChecked, _cmPatched;

        /// <summary>True while CM is letting its own window open, which is the only time
        /// its toggle may change DisplayingWindow to true and stay true.</summary>
        static bool _cmAllow;

        /// <summary>True when CM is installed and the player asked for their settings in
        /// CM. The choice lives in Settings then Mods.</summary>
        public static bool UseCm => Plugin.ModsWindow.Value == Plugin.ModsKind.ConfigurationManager && CmPresent;

        /// <summary>
        /// On first read, looks Configuration Manager up by GUID among the loaded plugins and finds
        /// its DisplayingWindow property by reflection; the result is kept from then on.
        /// </summary>
        public static bool CmPresent
        {
            get
            {
                if (!_cmChecked)
                {
                    _cmChecked = true;
                    // The instance must still be a live Unity object for it to count.
                    if (Chainloader.PluginInfos.TryGetValue(CmGuid, out var info) && info.Instance)
                    {
                        _cm = info.Instance;
                        _cmProp = AccessTools.Property(_cm.GetType(), "DisplayingWindow");
                    }
                }
                return _cm != null && _cmProp != null;
            }
        }

        /// <summary>
        /// Harmony prefix on CM's DisplayingWindow setter: value binds to the setter's argument,
        /// and returning false skips CM's own setter. Closing, an opening allowed through OpenCm,
        /// or a player who chose CM all let the setter run; any other attempt to open CM toggles
        /// this window instead and leaves CM shut.
        /// </summary>
        static bool CmPrefix(bool value)
        {
            if (!value || _cmAllow || UseCm) return true;
            // CM's own toggle is rebound onto this window while the player chose this one.
            if (_i != null && _i.Ready() && Time.frameCount - _i._toggleFrame > 1)
            {
                // Closing is always allowed, but opening is refused while Blocked reports a text
                // field, console or popup in use.
                if (_i._open || !Blocked()) _i.SetOpen(!_i._open);
            }
            return false;
        }

        /// <summary>
        /// Called from Ready after the first successful Build; does nothing when CM is absent or
        /// already patched.
        /// </summary>
        static void PatchCm()
        {
            if (_cmPatched || !CmPresent) return;
            _cmPatched = true;
            // GetSetMethod(true) also returns a non-public setter; a property without any setter
            // leaves CM unpatched.
            var set = _cmProp.GetSetMethod(true);
            if (set == null) return;
            // a prefix decides whether CM's own setter runs at all
            try
            {
                Plugin.Harmony.Patch(set, prefix: new HarmonyMethod(typeof(ModsView), nameof(CmPrefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TalmeVik UI: could not take over Configuration Manager's window ({e.Message}).");
            }
        }

        /// <summary>Opens CM's own window, for a player who chose it.</summary>
        static void OpenCm()
        {
            if (!CmPresent) return;
            // Raised only around this one assignment so CmPrefix lets it through; the empty catch
            // guarantees it is lowered again.
            _cmAllow = true;
            try { _cmProp.SetValue(_cm, true, null); }
            catch { }
            _cmAllow = false;
        }

        /// <summary>
        /// Idempotent, and skipped on a dedicated server; the object survives scene loads and is
        /// tracked by HotReload.
        /// </summary>
        public static void Create()
        {
            if (_i || Plugin.Dedicated) return;
            var go = new GameObject("LanlaNia_Mods", typeof(RectTransform));
            HotReload.Track(go);
            DontDestroyOnLoad(go);
            _i = go.AddComponent<ModsView>();
        }

        /// <summary>
        /// Builds on the first call after HudRoot is built. A Build exception marks the window
        /// failed, logs it and destroys every child made so far, after which this returns false for
        /// good.
        /// </summary>
        bool Ready()
        {
            if (_built) return true;
            if (_failed || !HudRoot.Built) return false;
            try
            {
                Build();
                _built = true;
                PatchCm();
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"TalmeVik UI: mod settings window build failed: {e}");
                for (int i = base.transform.childCount - 1; i >= 0; i--)
                    Destroy(base.transform.GetChild(i).gameObject);
            }
            return _built;
        }

        /// <summary>
        /// When the player chose CM, opens CM's window; otherwise makes, builds and opens this one.
        /// </summary>
        public static void Show()
        {
            if (UseCm)
            {
                OpenCm();
                return;
            }
            Create();
            if (_i && _i.Ready()) _i.SetOpen(true);
        }

        /// <summary>Builds and draws the dialog once, invisibly, so the first real
        /// opening no longer pays for it.</summary>
        public static void Prewarm()
        {
            // Opens the window once with the host at alpha 0 and input off; Update closes it five
            // frames later and restores the CanvasGroup once the dialog has finished hiding.
            if (UseCm || Plugin.Dedicated) return;
            Create();
            // Nothing is warmed twice, and an already open window is never hidden by warming.
            if (!_i || _i._warmed || _i._open || !_i.Ready()) return;
            _i._warmed = true;
            _i._warming = true;
            _i._warm = 5;
            if (!_i._hostGroup) _i._hostGroup = _i._host.gameObject.AddComponent<CanvasGroup>();
            _i._hostGroup.alpha = 0f;
            _i._hostGroup.blocksRaycasts = false;
            _i._hostGroup.interactable = false;
            _i.SetOpen(true);
        }

        public static void Hide()
        {
            // Before Build there is nothing to close.
            if (_i && _i._built) _i.SetOpen(false);
        }

        // ----- Chrome ---------------------------------------------------------

        void Build()
        {
            // An overlay canvas of its own at sorting order 31000; the scaler stays at constant
            // pixel size 1 because Update scales the host instead.
            Canvas canvas = gameObject.GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 31000;
            CanvasScaler sc = gameObject.GetComponent<CanvasScaler>() ?? gameObject.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            sc.scaleFactor = 1f;
            Canvas hc = HudRoot.Root ? HudRoot.Root.GetComponentInParent<Canvas>() : null;
            // Sprites use the HUD root canvas's pixels per unit so sliced images match the HUD; 50
            // when there is no HUD canvas.
            sc.referencePixelsPerUnit = hc ? hc.rootCanvas.referencePixelsPerUnit : 50f;
            if (!gameObject.GetComponent<GraphicRaycaster>()) gameObject.AddComponent<GraphicRaycaster>();

            _host = Ui.Node(transform, "host");
            // Centred anchors and pivot make the scale applied in Update grow the dialog about the
            // screen centre.
            _host.pivot = _host.anchorMin = _host.anchorMax = new Vector2(0.5f, 0.5f);
            // The dialog's close callback goes through SetOpen(false), like the key and Escape.
            _dlg = new Dialog(_host, "mods", W, H, () => SetOpen(false), false, true);

            float ct = _dlg.ContentTop, ch = _dlg.ContentH;

            _search = new SearchBox(_dlg.Panel, "search", SideW, "search");
            _search.Root.anchoredPosition = new Vector2(RowPad + 16f, -ct);
            // Every keystroke re-filters the sidebar, which in turn reselects a plugin and lays
            // its page out for the new term.
            _search.Changed += v => { _term = (v ?? "").Trim().ToLowerInvariant(); BuildSide(); };

            // The sidebar starts 32 units below the content top for the search box, plus RowPad.
            float sideTop = ct + 32f + RowPad;
            _side = new ScrollBox(_dlg.Panel, "side", SideW, ch - 32f - RowPad, 138f);
            _side.Place(RowPad + 16f, sideTop, SideW - 8f, ch - 32f - RowPad, 4f);

            // A 1-unit divider centred in the gap between sidebar and list.
            Ui.Img(Ui.TL(_dlg.Panel, "div", RowPad + 16f + SideW + SideGap * 0.5f, ct, 1f, ch),
                null, Palette.Rgba(214, 178, 110, 0.14f));

            float lx = RowPad + 16f + SideW + SideGap;
            // List width is the inner width less sidebar, gap and 10 units; rows are inset by
            // RowPad on each side.
            _listW = _dlg.InnerW - SideW - SideGap - 10f;
            _rowW = _listW - RowPad * 2f;

            var ds = TextStyle.Display(22f, Palette.Gold, 14f);
            _title = Ui.Label(_dlg.Panel, "mt", ds, 0f, lx, ct + ds.Baseline(1.3f),
                _listW - 160f, TextAlignmentOptions.TopLeft);
            _title.overflowMode = TextOverflowModes.Ellipsis;
            var ss = TextStyles.Legend;
            // Right-anchored meta text, vertically centred on the title line by half the
            // difference of the two line heights.
            _meta = Ui.Label(_dlg.Panel, "mm", ss, 1f, -38f,
                ct + (ds.Size * 1.3f - ss.Size * 1.3f) * 0.5f + ss.Baseline(1.3f),
                EdW, TextAlignmentOptions.TopRight);
            _meta.color = Palette.Rgba(169, 156, 134, 0.75f);

            // The list starts one title line (22 × 1.3 = 28.6 units) plus RowPad below the content
            // top, 40.6 units in all.
            float lt = ct + ds.Size * 1.3f + RowPad;
            _list = new ScrollBox(_dlg.Panel, "list", _listW, ch - (lt - ct), 138f);
            _list.Place(lx, lt, _listW, ch - (lt - ct), 6f);

            var es = TextStyles.Legend;
            _empty = Ui.Label(_list.Content, "empty", es, 0f, RowPad, 20f + es.Baseline(1.3f),
                _rowW, TextAlignmentOptions.TopLeft);
            _empty.color = Palette.Rgba(169, 156, 134, 0.75f);
            _empty.gameObject.SetActive(false);

            // The hint sits at a fixed height near the bottom of the 760-unit panel.
            _hint = Ui.Label(_dlg.Panel, "hint", ss, 0f, 28f,
                707f - ss.Size * 0.65f + ss.Baseline(1.3f),
                420f,
                TextAlignmentOptions.TopLeft);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

            // The host stays inactive until the first SetOpen(true).
            _host.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every built page is dropped because row labels, default lines and choice names were
        /// rendered in the old language; reselecting the current plugin rebuilds its page.
        /// </summary>
        void Relocalize()
        {
            _lang = Loc.Stamp;
            _dlg.SetTitle(Loc.ModsTitle, Loc.CloseBtn);
            _search.SetPlaceholder(Loc.ModsSearch);
            _empty.text = Loc.ModsEmpty;
            _hint.text = string.Format(Loc.ModsHint, Plugin.KeyName(Plugin.ModsKey.Value));
            for (int i = 0; i < _items.Count; i++) Drop(_items[i]);
            if (_sel != null) Select(_sel);
        }

        void SetOpen(bool on)
        {
            // Only a real change reaches the code below, so _toggleFrame marks real toggles only.
            if (on == _open) return;
            _toggleFrame = Time.frameCount;
            if (!on)
            {
                // Ending capture first puts the waiting key row's value back in place of its
                // prompt.
                EndCapture();
                _open = false;
                _closedFrame = Time.frameCount;
                if (_paused) { _paused = false; Game.Unpause(); }
                // Blurring the search box stops it from keeping text focus while the window is
                // closed.
                _search.Blur();
                return;
            }
            _open = true;
            // the game is paused while the window is open, unless it is only being warmed
            if (!_warming && Game.instance && !Game.IsPaused()) { _paused = true; Game.Pause(); }
            _host.gameObject.SetActive(true);
            // Last sibling draws the host above the canvas's other children.
            _host.SetAsLastSibling();
            // plugins are loaded over time, so a tree cached when this window was
            // first built would hide every later one until the game restarts
            if (Chainloader.PluginInfos.Count != _pluginCount) Collect();
            if (_lang != Loc.Stamp) Relocalize();
            // Refreshed on every opening because ModsKey may have been rebound since.
            _hint.text = string.Format(Loc.ModsHint, Plugin.KeyName(Plugin.ModsKey.Value));
            BuildSide();
        }

        /// <summary>
        /// CraftView.Probe is raised only for the ZInput read and lowered before RawKeys is asked;
        /// Escape from either source counts.
        /// </summary>
        static bool EscDown()
        {
            CraftView.Probe = true;
            bool p = ZInput.GetKeyDown(KeyCode.Escape, true);
            CraftView.Probe = false;
            return p || RawKeys.Down(KeyCode.Escape);
        }

        static bool KeyDown()
        {
            CraftView.Probe = true;
            bool p = Plugin.Pressed(Plugin.ModsKey.Value);
            CraftView.Probe = false;
            return p;
        }

        /// <summary>
        /// True whenever typing is going on somewhere (typing patches, console, focused chat, a
        /// popup or the text input panel); opening is refused then.
        /// </summary>
        static bool Blocked()
        {
            if (TypingPatches.Any) return true;
            if (Console.IsVisible()) return true;
            var chat = Chat.instance;
            if (chat && chat.m_input && chat.m_input.isFocused) return true;
            return PopupView.Open || (TextInput.instance && TextInput.instance.m_panel &&
                TextInput.instance.m_panel.activeSelf);
        }

        void Update()
        {
            // Nothing is done while the window has never been built, is closed and the plugin is
            // not active.
            if (!_built && !_open && !Plugin.Active) return;
            if (!Ready()) return;

            // _warm counts down only while above zero; the decrement lives in the condition
            // itself.
            if (_warm > 0 && --_warm == 0 && _open)
            {
                // the prewarm is over: close again without the player having seen it
                SetOpen(false);
                // not counted as a close, or the keypress that brought the warming would
                // be swallowed by the 1-frame grace after closing
                _closedFrame = int.MinValue / 2;
            }
            // The group is restored only after the hide animation has ended, so full alpha never
            // shows the warmed dialog.
            if (_warming && !_open && !_dlg.Shown)
            {
                _warming = false;
                _hostGroup.alpha = 1f;
                _hostGroup.blocksRaycasts = true;
                _hostGroup.interactable = true;
            }
            // Skipped on the frame of a toggle so one press cannot open and close in the same
            // frame; with CM chosen the key is left to CM.
            if (!UseCm && _capture == null && Time.frameCount != _toggleFrame && KeyDown())
            {
                if (_open) SetOpen(false);
                else if (!Blocked()) SetOpen(true);
            }
            if (_open && _capture == null && Time.frameCount != _toggleFrame && EscDown())
                SetOpen(false);

            // Once closed and fully hidden, the host is deactivated and nothing more runs this
            // frame.
            if (!_open && !_dlg.Shown)
            {
                if (_host.gameObject.activeSelf) _host.gameObject.SetActive(false);
                return;
            }

            Vector2 sz = ((RectTransform)transform).rect.size;
            // Ctrl+wheel steps the window scale by 0.1, snapped to a 0.05 grid and clamped to
            // 0.5–2.5: 1.23 + 0.1 = 1.33, × 20 = 26.6, rounds to 27, / 20 = 1.35.
            if (_open && (ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false)))
            {
                float w = ZInput.GetMouseScrollWheel();
                if (w != 0f)
                    Plugin.ModsScale.Value = Mathf.Clamp(
                        Mathf.Round((Plugin.ModsScale.Value + Mathf.Sign(w) * 0.1f) * 20f) / 20f, 0.5f, 2.5f);
            }
            // Product of HUD, dialog and window scales, raised on screens taller than 1440 pixels
            // and never below 0.3: a 2160-pixel screen adds a factor of 1.5, a 1080-pixel one adds
            // 1.
            float s = Mathf.Max(0.3f, HudRoot.Scale * Prefs.Dialogs.Scale * Plugin.ModsScale.Value *
                Mathf.Max(1f, Screen.height / 1440f));
            if (sz != _size || s != _scale)
            {
                _size = sz;
                _scale = s;
                _host.localScale = new Vector3(s, s, 1f);
                // Dividing by the scale keeps the host covering the screen: 1920 pixels at scale
                // 1.5 gives 1280 units.
                _host.sizeDelta = sz / s;
            }

            // The dialog follows _open and animates in Tick; Shown stays true until its hide has
            // finished.
            _dlg.Show(_open);
            _dlg.Tick();
            if (!_dlg.Shown) return;

            if (_lang != Loc.Stamp) Relocalize();
            _search.Tick(true);
            _side.Tick(this);
            _list.Tick(this);
            TickCapture();

            // switches and segments animate here, and a page that is still being
            // built grows by another budget's worth of rows
            if (_sel != null)
            {
                // Switch and segment animations need a tick every frame.
                var rows = _sel.Rows;
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Switch != null) rows[i].Switch.Tick();
                    else if (rows[i].Seg != null) rows[i].Seg.Tick();
                }
                if (_sel.Built < _sel.Entries.Count) Grow(_sel);
            }

            // Unscaled time, so the refresh keeps running while the game is paused; a non-forced
            // Sync only redraws a row whose value changed.
            _refresh -= Time.unscaledDeltaTime;
            if (_refresh <= 0f && _sel != null)
            {
                _refresh = 0.4f;
                for (int i = 0; i < _sel.Rows.Count; i++) Sync(_sel.Rows[i], false);
            }
        }

        /// <summary>
        /// Reads a public instance field, else a public instance property, by name; null when
        /// neither exists. This reads CM attributes and acceptable-value objects without a
        /// reference to their types.
        /// </summary>
        static object Field(object o, string name)
        {
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return p != null ? p.GetValue(o, null) : null;
        }

        /// <summary>
        /// Returns null for an entry tagged Browsable false, so it is never listed. CM's attribute
        /// object is recognised by type name alone, and its display name, category and order
        /// override the defaults.
        /// </summary>
        static Entry Describe(ConfigEntryBase e)
        {
            var en = new Entry { E = e, Section = e.Definition.Section, Name = e.Definition.Key,
                Desc = e.Description != null ? e.Description.Description : "" };
            var tags = e.Description != null ? e.Description.Tags : null;
            if (tags != null)
                for (int t = 0; t < tags.Length; t++)
                {
                    var a = tags[t];
                    if (a == null || a.GetType().Name != "ConfigurationManagerAttributes") continue;
                    if (Field(a, "Browsable") is bool b && !b) return null;
                    if (Field(a, "ReadOnly") is bool ro && ro) en.ReadOnly = true;
                    if (Field(a, "DispName") is string dn && dn.Length > 0) en.Name = dn;
                    if (Field(a, "Category") is string cat && cat.Length > 0) en.Section = cat;
                    if (Field(a, "Order") is int order) en.Order = order;
                }
            // Built after the overrides, so search sees the names the player sees.
            en.Search = (en.Section + " " + en.Name + " " + en.Desc).ToLowerInvariant();
            return en;
        }

        /// <summary>
        /// Clears a plugin's page and build progress but keeps its sidebar item and entries, so the
        /// next Select builds the page anew.
        /// </summary>
        void Drop(Item it)
        {
            if (it.Page)
            {
                // Deactivated first because Destroy only completes at the end of the frame; the
                // page disappears at once.
                it.Page.gameObject.SetActive(false);
                Destroy(it.Page.gameObject);
            }
            it.Page = null;
            it.Rows.Clear();
            it.Heads.Clear();
            it.Built = 0;
            it.Height = 0f;
            it.Term = "";
        }

        /// <summary>
        /// Rebuilds the whole tree from the loader, remembering the selected GUID across the
        /// rebuild.
        /// </summary>
        void Collect()
        {
            _pluginCount = Chainloader.PluginInfos.Count;
            // a plugin that left the loader loses its entries here, and the page has to
            // go too or its settings become reachable with nothing to show them
            string keep = _selGuid;
            // Sidebar items and pages of every old Item are destroyed; BuildSide makes new sidebar
            // items for the new list.
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Root) Destroy(_items[i].Root.gameObject);
                Drop(_items[i]);
            }
            _items.Clear();
            var infos = new List<PluginInfo>(Chainloader.PluginInfos.Values);
            // Plugins are listed by display name, case-insensitively.
            infos.Sort((a, b) => string.Compare(a.Metadata.Name, b.Metadata.Name,
                StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < infos.Count; i++)
            {
                var info = infos[i];
                var bp = info.Instance;
                // Plugins without a live instance or a config are skipped, as are those with no
                // entries left after Describe.
                if (!bp || bp.Config == null) continue;
                // Only the plugin with this GUID also gets the entries of Plugin.ServerConfig.
                var server = info.Metadata.GUID == "talmeVik.valheim.ui" ? Plugin.ServerConfig : null;
                if (bp.Config.Count == 0 && (server == null || server.Count == 0)) continue;
                var list = new List<Entry>(bp.Config.Count + (server?.Count ?? 0));
                foreach (var kv in bp.Config)
                {
                    var d = Describe(kv.Value);
                    if (d != null) list.Add(d);
                }
                // Server side entries live in a file of their own and are listed
                // with this plugin's entries.
                if (server != null) foreach (var kv in server)
                {
                    var d = Describe(kv.Value);
                    if (d != null) list.Add(d);
                }
                if (list.Count == 0) continue;
                // Within a plugin: section A to Z, then higher Order first (b is compared with a),
                // then name; in one section an entry of Order 5 comes before one of Order 0.
                list.Sort((a, b) =>
                {
                    int c = string.Compare(a.Section, b.Section, StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                    c = b.Order.CompareTo(a.Order);
                    return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });
                _items.Add(new Item { Info = info, Entries = list });
            }
            // The old selection is gone with its Item; falling back to that GUID makes the first
            // opening land on that plugin when it is listed.
            _sel = null;
            _selGuid = keep ?? "talmeVik.valheim.ui";
        }

        /// <summary>
        /// A plugin matches on its own name or on any entry's precomputed search text.
        /// </summary>
        bool Matches(Item it)
        {
            if (_term.Length == 0) return true;
            if (it.Info.Metadata.Name.ToLowerInvariant().Contains(_term)) return true;
            for (int i = 0; i < it.Entries.Count; i++)
                if (it.Entries[i].Search.Contains(_term)) return true;
            return false;
        }

        /// <summary>
        /// Stacks the matching items ItemH apart, makes sidebar items lazily, and selects the
        /// remembered plugin if it still matches, else the first match, else nothing.
        /// </summary>
        void BuildSide()
        {
            float y = 0f;
            Item first = null, byGuid = null;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                bool on = Matches(it);
                if (!it.Root) MakeItem(it, i);
                if (it.Root.gameObject.activeSelf != on) it.Root.gameObject.SetActive(on);
                if (!on) continue;
                it.Root.anchoredPosition = new Vector2(0f, -y);
                y += ItemH;
                if (first == null) first = it;
                if (it.Info.Metadata.GUID == _selGuid) byGuid = it;
            }
            // Four spare units below the last item.
            _side.SetContentHeight(y + 4f);
            Select(byGuid ?? first);
        }

        void MakeItem(Item it, int idx)
        {
            it.Root = Ui.TL(_side.Content, "p" + idx, 0f, 0f, SideW - 12f, ItemH);

            // the whole item is the target; the labels on top are display only
            it.Band = Ui.Img(Ui.Stretch(it.Root, "band", 0f), null, Palette.Clear);
            it.Band.raycastTarget = true;
            it.Mark = Ui.Img(Ui.TL(it.Root, "mark", 0f, 10f, 2f, 26f), null, Palette.Clear);

            var ns = TextStyle.Medium(18f, Palette.Parchment);
            it.Name = Ui.Label(it.Root, "n", ns, 0f, RowPad, 7f + ns.Baseline(1.2f),
                240f, TextAlignmentOptions.TopLeft);
            it.Name.overflowMode = TextOverflowModes.Ellipsis;
            it.Name.text = it.Info.Metadata.Name;

            var subs = TextStyle.Body(13.5f, Palette.Ash);
            it.Sub = Ui.Label(it.Root, "s", subs, 0f, RowPad,
                7f + ns.Size * 1.2f + subs.Baseline(1.2f), 240f,
                TextAlignmentOptions.TopLeft);
            it.Sub.color = Palette.Rgba(169, 156, 134, 0.7f);
            // A missing version leaves the part before the dot empty.
            it.Sub.text = (it.Info.Metadata.Version?.ToString()) + " · " +
                string.Format(Loc.ModsCount, it.Entries.Count);

            var h = it.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => { it.Hover = true; Paint(it); };
            h.m_onPointerExit = _ => { it.Hover = false; Paint(it); };
            h.m_onLeftClick = _ => { Click.Play(); Select(it); };
        }

        /// <summary>
        /// Selected beats hovered, which beats plain.
        /// </summary>
        void Paint(Item it)
        {
            bool sel = it == _sel;
            it.Band.color = sel ? Palette.Rgba(217, 183, 109, 0.12f) : it.Hover ? Palette.Rgba(217, 183, 109, 0.06f) : Palette.Clear;
            it.Mark.color = sel ? Palette.Gold : Palette.Clear;
            it.Name.color = sel ? Palette.Gold : Palette.Parchment;
        }

        /// <summary>
        /// An unknown GUID changes nothing.
        /// </summary>
        public void Select(string guid)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Info.Metadata.GUID == guid) { Select(_items[i]); return; }
        }

        /// <summary>
        /// Runs the remaining Grow steps with no time limit.
        /// </summary>
        public void Finish()
        {
            // opening a plugin can be well over a frame's budget on its own, but the
            // rows only exist once they have been drawn, and a test or a query right
            // after Select wants them all. This is the same build, run to completion.
            if (_sel != null) while (_sel.Built < _sel.Entries.Count) Grow(_sel, true);
        }

        /// <summary>
        /// Switches the shown page, keeping each plugin's page built so coming back is instant.
        /// </summary>
        void Select(Item it)
        {
            var owner = _sel;
            _sel = it;
            if (it != null) _selGuid = it.Info.Metadata.GUID;
            for (int i = 0; i < _items.Count; i++) if (_items[i].Root) Paint(_items[i]);
            // A key row waiting for input is released when the page changes.
            EndCapture();

            for (int i = 0; i < _items.Count; i++)
            {
                var other = _items[i];
                if (other != it && other.Page && other.Page.gameObject.activeSelf)
                    other.Page.gameObject.SetActive(false);
            }

            // No plugin matched the search: the empty message shows and the list keeps a 60-unit
            // minimum.
            if (it == null)
            {
                _title.text = "";
                _meta.text = "";
                _empty.gameObject.SetActive(true);
                _list.SetContentHeight(60f);
                return;
            }

            _title.text = it.Info.Metadata.Name;
            _meta.text = it.Info.Metadata.GUID + " · " + it.Info.Metadata.Version;
            if (!it.Page)
            {
                // stretched across the list and anchored to its top
                it.Page = Ui.TL(_list.Content, "page", 0f, 0f, _listW, 10f);
                it.Page.anchorMin = new Vector2(0f, 1f);
                it.Page.anchorMax = new Vector2(1f, 1f);
                it.Page.offsetMin = it.Page.offsetMax = Vector2.zero;
            }
            it.Page.gameObject.SetActive(true);
            Grow(it);
            // laid out even when nothing new was built, for the current search
            Layout(it);
            // a new plugin starts at the top
            if (owner != it) _list.ScrollTop();
        }

        /// <summary>Builds the next entries, spreading one plugin over as many frames as
        /// its size needs: a frame is allowed to cost anything up to the budget, so the
        /// rest is spent on the frames after it instead of in the one the player opened.</summary>
        void Grow(Item it, bool all = false)
        {
            // The budget starts fresh on each call and is checked after each row, so every call
            // builds at least one row even when that row alone exceeds it.
            _clock.Reset();
            _clock.Start();
            bool any = false;
            while (it.Built < it.Entries.Count)
            {
                var e = it.Entries[it.Built];
                Head head = it.Heads.Count > 0 ? it.Heads[it.Heads.Count - 1] : null;
                // A new header opens whenever the section differs from the last header's, which
                // gives one header per section only because Collect sorted entries by section.
                if (head == null || head.Section != e.Section) head = MakeHead(it, e.Section);
                var row = MakeRow(it, e);
                row.Head = head;
                it.Built++;
                any = true;
                if (!all && _clock.Elapsed.TotalMilliseconds > BudgetMs) break;
            }
            _clock.Stop();
            // Nothing built means nothing to lay out.
            if (any) Layout(it);
        }

        /// <summary>
        /// Shows every row when the term is empty or matches the plugin's name, else only rows
        /// whose search text contains it. Each section's header takes HeadH before its first shown
        /// row, with 10 units before later headers: rows of 46 and 70 give the header at 0, rows at
        /// 44 and 90, a total of 160, and the next header at 170.
        /// </summary>
        void Layout(Item it)
        {
            bool all = _term.Length == 0 || it.Info.Metadata.Name.ToLowerInvariant().Contains(_term);
            it.Term = _term;
            float y = 0f;
            Head last = null;
            int shown = 0;
            for (int i = 0; i < it.Rows.Count; i++)
            {
                var r = it.Rows[i];
                bool show = all || r.Entry.Search.Contains(_term);
                if (r.Visible != show)
                {
                    r.Visible = show;
                    r.Root.gameObject.SetActive(show);
                }
                if (!show) continue;
                if (r.Head != last)
                {
                    last = r.Head;
                    if (y > 0f) y += 10f;
                    last.Root.anchoredPosition = new Vector2(RowPad, -y);
                    y += HeadH;
                }
                r.Root.anchoredPosition = new Vector2(RowPad, -y);
                y += r.Height;
                shown++;
            }
            // A header stays visible only while at least one shown row belongs to it.
            for (int i = 0; i < it.Heads.Count; i++)
            {
                var h = it.Heads[i];
                bool any = false;
                for (int k = 0; k < it.Rows.Count && !any; k++)
                    if (it.Rows[k].Head == h && it.Rows[k].Visible) any = true;
                if (h.Root.gameObject.activeSelf != any) h.Root.gameObject.SetActive(any);
            }
            it.Height = y;
            bool done = it.Built >= it.Entries.Count;
            // The empty message waits until the page is fully built, so a page still growing is
            // never called empty.
            _empty.gameObject.SetActive(done && shown == 0);
            // only the plugin being shown sizes the list
            if (it == _sel) _list.SetContentHeight(Mathf.Max(y + RowPad, 60f));
        }

        /// <summary>
        /// Headers are appended in build order; Grow compares each new entry with the last one.
        /// </summary>
        Head MakeHead(Item it, string text)
        {
            var root = Ui.TL(it.Page, "h" + it.Heads.Count, RowPad, 0f, _rowW, HeadH);
            var st = TextStyle.SemiBold(13.5f, Palette.Brass, 3.0f);
            var t = Ui.Label(root, "t", st, 0f, 0f, 30f - st.Size * 1.3f + st.Baseline(1.3f),
                _rowW, TextAlignmentOptions.TopLeft);
            t.fontStyle = FontStyles.UpperCase;
            t.text = text;
            Ui.Img(Ui.TL(root, "rule", 0f, 37f, _rowW * 0.5f, 1f),
                Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
            var h = new Head { Root = root, Section = text };
            it.Heads.Add(h);
            return h;
        }

        // ----- Rows -----------------------------------------------------------

        const int KBool = 0, KChoice = 1, KRange = 2, KKey = 3, KText = 4;
        /// <summary>
        /// Choice lists of 2 to SegMax values may be shown as a segmented switch.
        /// </summary>
        const int SegMax = 5;

        // The value decides what a row is; anything without a built widget is
        // edited as text.
        static int KindOf(ConfigEntryBase e, out Array choices, out float min, out float max, out bool whole)
        {
            choices = null;
            min = max = 0f;
            var t = e.SettingType;
            whole = t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) ||
                t == typeof(uint) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(ulong);
            if (t == typeof(bool)) return KBool;
            if (t == typeof(KeyboardShortcut) || t == typeof(KeyCode)) return KKey;

            // the setting's own constraints decide between a chooser and a slider
            var acc = e.Description != null ? e.Description.AcceptableValues : null;
            if (acc != null)
            {
                var tn = acc.GetType().Name;
                if (tn.StartsWith("AcceptableValueList", StringComparison.Ordinal) &&
                    Field(acc, "AcceptableValues") is Array list && list.Length > 0)
                {
                    choices = list;
                    return KChoice;
                }
                if (tn.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
                    try
                    {
                        min = Convert.ToSingle(Field(acc, "MinValue"), CultureInfo.InvariantCulture);
                        max = Convert.ToSingle(Field(acc, "MaxValue"), CultureInfo.InvariantCulture);
                        // A range with max not above min, or one whose bounds fail to convert,
                        // falls through to the enum and text cases.
                        if (max > min) return KRange;
                    }
                    catch { }
            }
            if (t.IsEnum && !t.IsDefined(typeof(FlagsAttribute), false))
            {
                choices = Enum.GetValues(t);
                return KChoice;
            }
            return KText;
        }

        /// <summary>
        /// Builds one row, measures its height from the wrapped name and description, places the
        /// editor for its kind plus a reset button, and syncs it once.
        /// </summary>
        Row MakeRow(Item it, Entry en)
        {
            var r = new Row { Entry = en };
            r.Kind = KindOf(en.E, out r.Choices, out r.Min, out r.Max, out r.Whole);
            // the page never has to guess how tall this is: measured once, when the
            // text has actually been set, instead of on every layout pass
            r.Root = Ui.TL(it.Page, "r" + it.Rows.Count, RowPad, 0f, _rowW, MinRowH);
            var band = Ui.Img(Ui.Stretch(r.Root, "hl", 0f), null, Palette.Clear);
            band.rectTransform.offsetMin = new Vector2(-RowPad, 1f);
            band.rectTransform.offsetMax = new Vector2(RowPad, -1f);
            band.raycastTarget = true;
            var h = r.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => band.color = Palette.Rgba(217, 183, 109, 0.06f);
            h.m_onPointerExit = _ => band.color = Palette.Clear;

            // The text column is what the editor, reset button and a 24-unit gap leave.
            float tw = _rowW - EdW - ResetW - 24f;
            var ls = TextStyle.Medium(20f, Palette.Parchment);
            r.Label = Ui.Label(r.Root, "l", ls, 0f, 0f, 10f + ls.Baseline(1.3f), tw, TextAlignmentOptions.TopLeft);
            r.Label.textWrappingMode = TextWrappingModes.Normal;
            r.Label.text = en.Name;
            // name and description wrap rather than run under the editor, so the
            // row is as tall as they are
            float ty = Ui.Measure(r.Label, en.Name, tw, 0f).y;
            r.Label.rectTransform.sizeDelta = new Vector2(tw, ty + 4f);
            float y = 10f + ty;

            string desc = en.Desc ?? "";
            // The default is formatted the same way as live values.
            string def = en.E.DefaultValue != null ? Show(en.E, en.E.DefaultValue) : "";
            string line = desc.Length > 0
                ? desc + "  " + string.Format(Loc.ModsDefault, def)
                : string.Format(Loc.ModsDefault, def);
            if (en.ReadOnly) line = Loc.ModsReadOnly + " · " + line;
            var dst = TextStyle.Body(14.5f, Palette.Ash);
            r.Desc = Ui.Label(r.Root, "d", dst, 0f, 0f, y + 3f + dst.Baseline(1.3f), tw, TextAlignmentOptions.TopLeft);
            r.Desc.textWrappingMode = TextWrappingModes.Normal;
            r.Desc.color = Palette.Rgba(169, 156, 134, 0.72f);
            r.Desc.text = line;
            float dy = Ui.Measure(r.Desc, line, tw, 0f).y;
            r.Desc.rectTransform.sizeDelta = new Vector2(tw, dy + 4f);
            y += 3f + dy + 10f;

            // A name 26 units tall and a description 19 tall give 10 + 26 + 3 + 19 + 10 = 68;
            // nothing is shorter than 46.
            r.Height = Mathf.Max(MinRowH, Mathf.Ceil(y));
            r.Root.sizeDelta = new Vector2(_rowW, r.Height);
            // Vertical centre of the editor: half the row height, or the first label line's centre
            // plus padding (35 units at size 20), whichever is nearer the top; a 46-unit row gives
            // -23, a 68-unit row -35.
            float field = -Mathf.Min(r.Height * 0.5f, 10f + ls.Size * 0.65f + RowPad);
            float ex = _rowW - ResetW - 8f - EdW;

            switch (r.Kind)
            {
                case KBool:
                    r.Switch = new SwitchBox(r.Root, "sw", v => Set(r, v));
                    Ui.Place(r.Switch.Root, 0f, 1f, ex + EdW - 40f, field + 11f,
                        40f, 22f);
                    if (en.ReadOnly) r.Switch.SetEnabled(false);
                    break;
                case KChoice:
                    if (!TrySeg(r, en, ex, field))
                    {
                        // too many or too wide choices fall back to a chooser with arrows
                        var box = Ui.TL(r.Root, "ch", ex, -field - 16f, EdW, 32f);
                        Ui.Img(Ui.Stretch(box, "bg", 0f), Skin.Sliced(32, Styles.Search, Styles.SearchFocus.Pad),
                            Color.white).type = Image.Type.Sliced;
                        var vs = TextStyle.Medium(16.5f, Palette.Parchment);
                        r.Value = Ui.Label(box, "v", vs, 0.5f, 0f, (32f - vs.Size * 1.3f) * 0.5f + vs.Baseline(1.3f),
                            230f, TextAlignmentOptions.Top);
                        r.Value.overflowMode = TextOverflowModes.Ellipsis;
                        Arrow(box, "prev", "chev", 0f, () => Step(r, -1), en.ReadOnly);
                        Arrow(box, "next", "chevr", 1f, () => Step(r, 1), en.ReadOnly);
                    }
                    break;
                case KRange:
                {
                    float nw = 70f;
                    // Slider callbacks caused by Sync pushing a value (Setting raised) are not
                    // written back.
                    r.Slider = new SliderBar(r.Root, "sl", EdW - nw - 10f, r.Min, r.Max, v => { if (!r.Setting) Set(r, v); });
                    Ui.Place(r.Slider.Root, 0f, 1f, ex, field + 11f, EdW - nw - 10f, 22f);
                    var vs = TextStyle.SemiBold(15f, Palette.Gold, 0f);
                    r.Value = Ui.Label(r.Root, "v", vs, 0f, ex + EdW - nw, -field - vs.Size * 0.65f + vs.Baseline(1.3f) - 2f,
                        nw, TextAlignmentOptions.TopRight);
                    if (en.ReadOnly) r.Slider.SetEnabled(false);
                    break;
                }
                case KKey:
                {
                    r.KeyBox = Ui.TL(r.Root, "key", ex, -field - 16f, EdW, 32f);
                    Ui.Img(Ui.Stretch(r.KeyBox, "bg", 0f), Skin.Sliced(32, Styles.Key, Styles.Key.Pad),
                        Color.white).type = Image.Type.Sliced;
                    var ks = TextStyle.Medium(16.5f, Palette.Parchment);
                    r.KeyText = Ui.Label(r.KeyBox, "t", ks, 0.5f, 0f, (32f - ks.Size * 1.3f) * 0.5f + ks.Baseline(1.3f),
                        280f, TextAlignmentOptions.Top);
                    var kh = Ui.Img(r.KeyBox, null, Palette.Clear);
                    kh.raycastTarget = true;
                    var ki = r.KeyBox.gameObject.AddComponent<UIInputHandler>();
                    // A click starts key capture unless the entry is read-only.
                    ki.m_onLeftClick = _ => { if (!en.ReadOnly) { Click.Play(); BeginCapture(r); } };
                    break;
                }
                default:
                    r.Field = new SearchBox(r.Root, "f", EdW, null);
                    r.Field.Root.anchoredPosition = new Vector2(ex, field + 16f);
                    // Text reaches the entry only on Submit, never while typing.
                    r.Field.Submitted += v => Commit(r, v);
                    if (en.ReadOnly) r.Field.Root.GetComponent<TMP_InputField>().interactable = false;
                    break;
            }

            // The reset button sits at the row's right edge, level with the editor.
            var rs = Ui.Place(Ui.Node(r.Root, "rs"), 0f, 1f, _rowW - ResetW, field + 13f,
                ResetW, ResetW);
            r.Reset = rs;
            var ri = Ui.Icon(rs, "i", Icons.Get("reset"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 16f);
            ri.preserveAspect = true;
            var rh = Ui.Img(rs, null, Palette.Clear);
            rh.raycastTarget = true;
            var hh = rs.gameObject.AddComponent<UIInputHandler>();
            hh.m_onPointerEnter = _ => ri.color = Palette.Gold;
            hh.m_onPointerExit = _ => ri.color = Palette.Brass;
            hh.m_onLeftClick = _ => { if (!en.ReadOnly) { Click.Play(); ResetRow(r); } };

            it.Rows.Add(r);
            // The first sync is forced so every widget starts from the entry's value.
            Sync(r, true);
            return r;
        }

        /// <summary>
        /// ax 0 puts the arrow 16 units in from the left edge, ax 1 16 units in from the right; a
        /// read-only entry dims it and ignores clicks.
        /// </summary>
        static void Arrow(RectTransform box, string name, string icon, float ax, Action click, bool ro)
        {
            var a = Ui.Place(Ui.Node(box, name), ax, 0.5f, ax == 0f ? 16f : -16f, 0f, 28f, 28f);
            a.pivot = new Vector2(0.5f, 0.5f);
            var ri = Ui.Icon(a, "i", Icons.Get(icon), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f);
            ri.preserveAspect = true;
            Ui.Img(a, null, Palette.Clear).raycastTarget = true;
            var h = a.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => ri.color = Palette.Gold;
            h.m_onPointerExit = _ => ri.color = Palette.Brass;
            h.m_onLeftClick = _ => { if (!ro) { Click.Play(); click(); } };
            if (ro) ri.color = Palette.Rgba(169, 156, 134, 0.4f);
        }

        /// <summary>
        /// Empty keys read as Loc.ModsNone, floats and doubles show at most two decimals, other
        /// types go through TomlTypeConverter and fall back to ToString when it throws.
        /// </summary>
        static string Show(ConfigEntryBase e, object v)
        {
            if (v == null) return "";
            if (v is KeyboardShortcut k) return k.MainKey == KeyCode.None ? Loc.ModsNone : Plugin.KeyName(k);
            if (v is KeyCode kc) return kc == KeyCode.None ? Loc.ModsNone : Plugin.KeyName(new KeyboardShortcut(kc));
            if (v is bool b) return b ? "true" : "false";
            if (v is float f) return f.ToString("0.##", CultureInfo.InvariantCulture);
            if (v is double dd) return dd.ToString("0.##", CultureInfo.InvariantCulture);
            try { return TomlTypeConverter.ConvertToString(v, e.SettingType); }
            catch { return v.ToString(); }
        }

        /// <summary>
        /// The capture row is skipped so its prompt stays; a non-forced call returns when the boxed
        /// value equals what was last drawn.
        /// </summary>
        void Sync(Row r, bool force)
        {
            if (r == _capture) return;
            var v = r.Entry.E.BoxedValue;
            if (!force && Equals(v, r.Shown)) return;
            r.Shown = v;
            // Setting stays raised while widgets are set, so their change callbacks do not write
            // the value back.
            r.Setting = true;
            switch (r.Kind)
            {
                case KBool:
                    r.Switch.Set(v is bool && (bool)v, false);
                    break;
                case KChoice:
                    if (r.Seg != null) r.Seg.SetIdx(ChoiceIndex(r, v), false);
                    else r.Value.text = Show(r.Entry.E, v);
                    break;
                case KRange:
                {
                    float f = 0f;
                    try { f = Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { }
                    r.Slider.Set(f);
                    // Whole types show a rounded integer; ranges of width 2 or less show two
                    // decimals, wider ones one: 0–1 shows 0.25, 0–100 shows 37.5.
                    r.Value.text = r.Whole ? Mathf.RoundToInt(f).ToString(CultureInfo.InvariantCulture)
                        : f.ToString(r.Max - r.Min <= 2f ? "0.00" : "0.#", CultureInfo.InvariantCulture);
                    break;
                }
                case KKey:
                    r.KeyText.text = Show(r.Entry.E, v);
                    r.KeyText.color = Palette.Parchment;
                    break;
                default:
                    // A focused field keeps the player's text.
                    if (!r.Field.Focused) r.Field.SetText(Show(r.Entry.E, v));
                    break;
            }
            r.Setting = false;
            // The reset button shows only while the value differs from the default.
            bool diff = !Equals(v, r.Entry.E.DefaultValue);
            if (r.Reset.gameObject.activeSelf != diff) r.Reset.gameObject.SetActive(diff);
        }

        /// <summary>
        /// A setter that throws is logged and the value stays as it was; the Sync that follows
        /// shows the kept value.
        /// </summary>
        static void Apply(Row r, object v)
        {
            try { r.Entry.E.BoxedValue = v; }
            catch (Exception e) { Plugin.Log.LogWarning($"TalmeVik UI: could not set {r.Entry.E.Definition} ({e.Message})."); }
        }

        /// <summary>
        /// Ignored while Sync runs or for read-only entries. Range values are rounded to whole
        /// numbers or hundredths and converted to the setting's type, and a failed conversion drops
        /// the change: 3.456 becomes 3.46, and 2.6 for an int becomes 3.
        /// </summary>
        void Set(Row r, object v)
        {
            if (r.Setting || r.Entry.ReadOnly) return;
            var t = r.Entry.E.SettingType;
            object o = v;
            if (r.Kind == KRange)
            {
                float f = (float)v;
                f = r.Whole ? Mathf.Round(f) : Mathf.Round(f * 100f) / 100f;
                try { o = Convert.ChangeType(f, t, CultureInfo.InvariantCulture); }
                catch { return; }
            }
            Apply(r, o);
            Sync(r, true);
        }

        /// <summary>
        /// Builds a segmented switch for 2 to SegMax choices, labelled through Show; one wider than
        /// EdW is destroyed and false returned, else it is right-aligned in the editor column.
        /// </summary>
        bool TrySeg(Row r, Entry en, float ex, float ey)
        {
            int n = r.Choices != null ? r.Choices.Length : 0;
            if (n < 2 || n > SegMax) return false;
            var names = new string[n];
            for (int i = 0; i < n; i++) names[i] = Show(en.E, r.Choices.GetValue(i));
            // a set too wide for the editor falls back to the arrows
            var seg = new OwnerSwitch(r.Root, "seg", names, i =>
            {
                if (en.ReadOnly) return;
                Apply(r, r.Choices.GetValue(i));
                Sync(r, true);
            }, 0f);
            if (seg.Width > EdW)
            {
                seg.Root.gameObject.SetActive(false);
                Destroy(seg.Root.gameObject);
                return false;
            }
            r.Seg = seg;
            Ui.Place(seg.Root, 0f, 1f, ex + EdW - seg.Width, ey + 14f,
                seg.Width, 28f);
            return true;
        }

        /// <summary>
        /// -1 when the value is not among the choices.
        /// </summary>
        static int ChoiceIndex(Row r, object v)
        {
            for (int i = 0; i < r.Choices.Length; i++)
                if (Equals(r.Choices.GetValue(i), v)) return i;
            return -1;
        }

        /// <summary>
        /// An unknown current value counts as index 0. The double modulo wraps negative steps: with
        /// 3 choices, index 0 stepped by -1 gives ((-1 % 3) + 3) % 3 = 2.
        /// </summary>
        void Step(Row r, int d)
        {
            if (r.Choices == null || r.Choices.Length == 0) return;
            var cur = r.Entry.E.BoxedValue;
            int i = 0;
            for (int k = 0; k < r.Choices.Length; k++)
                if (Equals(r.Choices.GetValue(k), cur)) { i = k; break; }
            i = ((i + d) % r.Choices.Length + r.Choices.Length) % r.Choices.Length;
            Apply(r, r.Choices.GetValue(i));
            Sync(r, true);
        }

        /// <summary>
        /// The text is parsed with TomlTypeConverter for the entry's type; the forced Sync then
        /// shows the entry's value whether or not parsing worked.
        /// </summary>
        void Commit(Row r, string text)
        {
            if (r.Entry.ReadOnly) return;
            try { Apply(r, TomlTypeConverter.ConvertToValue(text, r.Entry.E.SettingType)); }
            catch { /* a malformed line never reaches the value: it is shown back */ }
            Sync(r, true);
        }

        void ResetRow(Row r)
        {
            // Goes through Apply like any edit, so a failing setter is logged the same way.
            Apply(r, r.Entry.E.DefaultValue);
            Sync(r, true);
        }

        // ----- Key capture ----------------------------------------------------

        static readonly KeyCode[] Mods =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt
        };

        /// <summary>
        /// A previous capture is ended first, so its row shows its value again.
        /// </summary>
        void BeginCapture(Row r)
        {
            EndCapture();
            _capture = r;
            r.KeyText.text = Loc.ModsPress;
            r.KeyText.color = Palette.Gold;
        }

        /// <summary>
        /// _capture is cleared before Sync because Sync skips the capture row; the Root check
        /// covers a row destroyed by Drop while waiting.
        /// </summary>
        void EndCapture()
        {
            var r = _capture;
            _capture = null;
            if (r != null && r.Root) Sync(r, true);
        }

        /// <summary>
        /// Escape cancels, Backspace or Delete binds none, and the first key struck from
        /// RawKeys.Capturable binds with the modifiers held at that moment; a plain KeyCode setting
        /// ignores modifiers.
        /// </summary>
        void TickCapture()
        {
            var r = _capture;
            if (r == null) return;
            if (RawKeys.Down(KeyCode.Escape)) { EndCapture(); return; }
            bool single = r.Entry.E.SettingType == typeof(KeyCode);
            if (RawKeys.Down(KeyCode.Backspace) || RawKeys.Down(KeyCode.Delete))
            {
                // Cleared before Apply and Sync, for the same reason as in EndCapture.
                _capture = null;
                Apply(r, single ? (object)KeyCode.None : (object)KeyboardShortcut.Empty);
                Sync(r, true);
                return;
            }
            var keys = RawKeys.Capturable(Mods);
            for (int i = 0; i < keys.Length; i++)
            {
                if (!RawKeys.Down(keys[i])) continue;
                var set = new List<KeyCode>(3);
                for (int k = 0; k < Mods.Length; k++) if (RawKeys.Held(Mods[k])) set.Add(Mods[k]);
                _capture = null;
                Apply(r, single ? (object)keys[i] : (object)new KeyboardShortcut(keys[i], set.ToArray()));
                Sync(r, true);
                return;
            }

            // A bare modifier is taken when it is released with no other key struck
            // alongside it.
            for (int i = 0; i < Mods.Length; i++)
            {
                // A released modifier becomes the whole binding.
                if (!RawKeys.Up(Mods[i])) continue;
                _capture = null;
                Apply(r, single ? (object)Mods[i] : (object)new KeyboardShortcut(Mods[i]));
                Sync(r, true);
                return;
            }
        }

        /// <summary>Finds a row by the section and key it is for. Test only: the
        /// player never addresses a row this way.</summary>
        Row Find(string section, string key)
        {
            // Searches only the selected plugin, building the rest of its page first.
            if (_sel == null) return null;
            Finish();
            for (int i = 0; i < _sel.Rows.Count; i++)
            {
                var r = _sel.Rows[i];
                if (r.Entry.E.Definition.Section == section && r.Entry.E.Definition.Key == key) return r;
            }
            return null;
        }

        /// <summary>
        /// Drives a row through the same paths the widgets use: bools through the switch with its
        /// second argument true where Sync passes false, ranges through Set's rounding, choices as
        /// the raw value, everything else as text through Commit. False when no such row exists.
        /// </summary>
        public bool SetRow(string section, string key, object value)
        {
            var r = Find(section, key);
            if (r == null) return false;
            switch (r.Kind)
            {
                case KBool: r.Switch.Set((bool)value, true); break;
                case KRange: Set(r, Convert.ToSingle(value, CultureInfo.InvariantCulture)); break;
                case KChoice: Apply(r, value); Sync(r, true); break;
                default: Commit(r, Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
            return true;
        }

        public string KindName(string section, string key)
        {
            var r = Find(section, key);
            // The names follow the order of the kind constants.
            return r == null ? null : new[] { "bool", "choice", "range", "key", "text" }[r.Kind];
        }

        /// <summary>
        /// Sets the box and the term directly, then finishes building and lays out, so the rows
        /// reflect the term at once.
        /// </summary>
        public void Search(string term)
        {
            _search.SetText(term);
            _term = (term ?? "").Trim().ToLowerInvariant();
            BuildSide();
            Finish();
            if (_sel != null) Layout(_sel);
        }

        /// <summary>
        /// Built counts entries already turned into rows, in entry order; Term is the search last
        /// applied by Layout and Height the laid-out page height.
        /// </summary>
        sealed class Item
        {
            public RectTransform Root;
            public TextMeshProUGUI Name, Sub;
            public Image Band, Mark;
            public PluginInfo Info;
            public List<Entry> Entries;
            public bool Hover;
            public RectTransform Page;
            public int Built;
            public float Height;
            public readonly List<Row> Rows = new List<Row>(32);
            public readonly List<Head> Heads = new List<Head>(8);
            public string Term = "";
        }

        /// <summary>
        /// Section and Name may carry CM overrides; Search is the lower-cased text that matching
        /// runs against.
        /// </summary>
        sealed class Entry
        {
            public ConfigEntryBase E;
            public string Section, Name, Desc, Search;
            public bool ReadOnly;
            public int Order;
        }

        sealed class Head
        {
            public RectTransform Root;
            public string Section;
        }

        /// <summary>
        /// Only the widgets for Kind are created. Shown is the boxed value last drawn, Setting is
        /// raised while Sync updates the widgets, and Visible mirrors the active state Layout gave
        /// the row.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Entry Entry;
            public Head Head;
            public int Kind;
            public float Height;
            public TextMeshProUGUI Label, Desc, Value;
            public RectTransform Reset;
            public SwitchBox Switch;
            public SliderBar Slider;
            public SearchBox Field;
            public RectTransform KeyBox;
            public TextMeshProUGUI KeyText;
            public Array Choices;
            public OwnerSwitch Seg;
            public float Min, Max;
            public bool Whole, Visible = true;
            public object Shown;
            public bool Setting;
        }
    }
}
